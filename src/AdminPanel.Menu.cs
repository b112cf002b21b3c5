/*
 * Builds the admin shell's top menu: Cats() turns a menu tree, held as one embedded JSON literal,
 * into an ordered list of category names, each paired with its Theme2.Entry items. The literal is
 * parsed on the first call and kept in the static menuJson field. Each later call walks that
 * cached tree again, so the entry lists themselves are rebuilt every time. Within each category,
 * AddMenu flattens the nested item array and uses MakeEntry to build the entries. After that, a
 * few entries that depend on the current user are added in code rather than in the JSON, gated by
 * Can and Owner. The categories come back in the same order as the menus array.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace SollaVo
{
    internal static partial class AdminPanel
    {
        // every admin tool lives under a categorized menu bar.
        // The menu hierarchy (category → submenu → item, in order) is a nested
        // {c,i}/{s,i}/{l,v,a,k,p} JSON tree; Cats() turns it into the
        // category→items list the shell consumes. Sub-menus nest arbitrarily deep.
        // Permissions sit beside the tree as rights {pageKey:[tables]}.
        // menus: [{c:"Category",i:[
        //      {s:"Submenu",i:[ {l:"Item",v:"viewPage",a:"act",k:"Ctrl+/",p:"Category/Submenu/Item"}, ...]},
        //      {l:"Item",v:"viewPage",a:"act",k:"Ctrl+/",p:"Category/Item"}, "-"
        //   ]}, ...]
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,System.Collections.Generic.List<Theme2.Entry>>> Cats()
        {
            // menuJson is shared static state. Once it is non-null, whether from a successful
            // parse or from the empty fallback below, this whole block is skipped. As long as
            // menuJson stays set, the literal is parsed at most once.
            if (menuJson == null)
            {
                // The literal is built by concatenating many fragments, so one stray quote, brace
                // or comma makes Parse throw, and the empty catch swallows that without any
                // message. Parse gets no node options and default document options, which reject
                // comments and trailing commas. The as-cast yields null when the root is valid
                // JSON but not an object. Besides menus, the root holds rights, which maps view
                // keys to table lists: money needs stock and expenses, ledger needs parties and
                // accounts, and vprint lists seven tables. Cats itself reads only menus.
                try { menuJson = System.Text.Json.Nodes.JsonNode.Parse(
  "{\"menus\":[" +
 "{\"c\":\"Master\",\"i\":[" +
  "{\"s\":\"Accounts masters\",\"i\":[" +
  "{\"l\":\"Parties (customers & suppliers)\",\"v\":\"parties\",\"a\":\"go:parties\",\"k\":\"\",\"p\":\"Master/Accounts masters/Parties (customers & suppliers)\"}," +
  "{\"l\":\"Items & serial nos. (item master)\",\"v\":\"items\",\"a\":\"go:items\",\"k\":\"\",\"p\":\"Master/Accounts masters/Items & serial nos. (item master)\"}]}," +
  "{\"s\":\"Website\",\"i\":[" +
  "{\"l\":\"Products / website catalogue\",\"v\":\"listings\",\"a\":\"go:listings\",\"k\":\"\",\"p\":\"Master/Website/Products / website catalogue\"}," +
  "{\"l\":\"Website customers\",\"v\":\"customers\",\"a\":\"go:customers\",\"k\":\"\",\"p\":\"Master/Website/Website customers\"}]}," +
  "{\"s\":\"Company & users\",\"i\":[" +
  "{\"l\":\"Shop details, GSTIN & bill design\",\"v\":\"settings\",\"a\":\"go:settings\",\"k\":\"\",\"p\":\"Master/Company & users/Shop details, GSTIN & bill design\"}," +
  "{\"l\":\"Admin users & rights\",\"v\":\"team\",\"a\":\"go:team\",\"k\":\"\",\"p\":\"Master/Company & users/Admin users & rights\"}]}," +
  "{\"s\":\"Tasks\",\"i\":[" +
  "{\"l\":\"Tasks (my tasks & task dashboard)\",\"v\":\"tasks\",\"a\":\"go:tasks\",\"k\":\"\",\"p\":\"Master/Tasks/Tasks (my tasks & task dashboard)\"}," +
  "{\"l\":\"Assign a new task\",\"v\":\"@tasks\",\"a\":\"go:tasks\",\"k\":\"\",\"p\":\"Master/Tasks/Assign a new task\"}]}]}," +
 "{\"c\":\"Transaction\",\"i\":[" +
  "{\"s\":\"Sales\",\"i\":[" +
   "{\"s\":\"Sales bills\",\"i\":[{\"l\":\"Sales with GST\",\"v\":\"bills\",\"a\":\"T:sales_gst\",\"k\":\"F8\",\"p\":\"Transaction/Sales/Sales bills/Sales with GST\"},{\"l\":\"Sales without GST\",\"v\":\"bills\",\"a\":\"T:sales_plain\",\"k\":\"\",\"p\":\"Transaction/Sales/Sales bills/Sales without GST\"}]}," +
   "{\"s\":\"Quotation\",\"i\":[{\"l\":\"Sales quotation\",\"v\":\"quotes\",\"a\":\"T:quote\",\"k\":\"\",\"p\":\"Transaction/Sales/Quotation/Sales quotation\"}]}," +
   "{\"s\":\"Sales returns & notes\",\"i\":[{\"l\":\"Sales return (credit note)\",\"v\":\"vouchers\",\"a\":\"T:sales_return\",\"k\":\"F3\",\"p\":\"Transaction/Sales/Sales returns & notes/Sales return (credit note)\"},{\"l\":\"Credit note (by amount)\",\"v\":\"vouchers\",\"a\":\"T:credit\",\"k\":\"F4\",\"p\":\"Transaction/Sales/Sales returns & notes/Credit note (by amount)\"}]}," +
   "{\"s\":\"Online\",\"i\":[{\"l\":\"Online orders\",\"v\":\"orders\",\"a\":\"go:orders\",\"k\":\"\",\"p\":\"Transaction/Sales/Online/Online orders\"}]}]}," +
  "{\"s\":\"Purchase\",\"i\":[" +
   "{\"s\":\"Purchase bills\",\"i\":[{\"l\":\"Purchase with GST\",\"v\":\"@stock\",\"a\":\"vp:purchase_gst\",\"k\":\"F9\",\"p\":\"Transaction/Purchase/Purchase bills/Purchase with GST\"},{\"l\":\"Purchase without GST\",\"v\":\"@stock\",\"a\":\"vp:purchase_plain\",\"k\":\"\",\"p\":\"Transaction/Purchase/Purchase bills/Purchase without GST\"}]}," +
   "{\"s\":\"Purchase returns & notes\",\"i\":[{\"l\":\"Purchase return (debit note)\",\"v\":\"vouchers\",\"a\":\"T:purchase_return\",\"k\":\"F7\",\"p\":\"Transaction/Purchase/Purchase returns & notes/Purchase return (debit note)\"},{\"l\":\"Debit note (by amount)\",\"v\":\"vouchers\",\"a\":\"T:debit\",\"k\":\"\",\"p\":\"Transaction/Purchase/Purchase returns & notes/Debit note (by amount)\"}]}]}," +
  "{\"s\":\"Expense\",\"i\":[" +
   "{\"l\":\"Expense with GST\",\"v\":\"@expenses\",\"a\":\"vp:expense_gst\",\"k\":\"F10\",\"p\":\"Transaction/Expense/Expense with GST\"}," +
   "{\"l\":\"Expense without GST\",\"v\":\"@expenses\",\"a\":\"vp:expense_plain\",\"k\":\"\",\"p\":\"Transaction/Expense/Expense without GST\"}]}," +
  "{\"s\":\"Accounts\",\"i\":[" +
   "{\"s\":\"Receipt & payment\",\"i\":[{\"l\":\"Receipt\",\"v\":\"vouchers\",\"a\":\"T:receipt\",\"k\":\"F6\",\"p\":\"Transaction/Accounts/Receipt & payment/Receipt\"},{\"l\":\"Payment\",\"v\":\"vouchers\",\"a\":\"T:payment\",\"k\":\"F5\",\"p\":\"Transaction/Accounts/Receipt & payment/Payment\"}]}," +
   "{\"s\":\"Credit & debit notes\",\"i\":[{\"l\":\"Credit note\",\"v\":\"vouchers\",\"a\":\"T:credit\",\"k\":\"\",\"p\":\"Transaction/Accounts/Credit & debit notes/Credit note\"},{\"l\":\"Debit note\",\"v\":\"vouchers\",\"a\":\"T:debit\",\"k\":\"\",\"p\":\"Transaction/Accounts/Credit & debit notes/Debit note\"}]}," +
   "{\"s\":\"Cash & bank\",\"i\":[{\"l\":\"Cash book (cash / bank entry)\",\"v\":\"cash\",\"a\":\"go:cash\",\"k\":\"\",\"p\":\"Transaction/Accounts/Cash & bank/Cash book (cash / bank entry)\"}]}]}," +
  "{\"s\":\"Service\",\"i\":[" +
   "{\"l\":\"Repair job card\",\"v\":\"repairs\",\"a\":\"go:repairs\",\"k\":\"\",\"p\":\"Transaction/Service/Repair job card\"}]}]}," +
 "{\"c\":\"Report\",\"i\":[" +
  "{\"s\":\"Account reports\",\"i\":[" +
   "{\"s\":\"Books & balances\",\"i\":[" +
    "{\"l\":\"Trial balance\",\"v\":\"trial\",\"a\":\"go:trial\",\"k\":\"\",\"p\":\"Report/Account reports/Books & balances/Trial balance\"}," +
    "{\"l\":\"Party-wise trial balance\",\"v\":\"ptrial\",\"a\":\"go:ptrial\",\"k\":\"\",\"p\":\"Report/Account reports/Books & balances/Party-wise trial balance\"}," +
    "{\"l\":\"Ledger statement\",\"v\":\"ledger\",\"a\":\"go:ledger\",\"k\":\"\",\"p\":\"Report/Account reports/Books & balances/Ledger statement\"}," +
    "{\"l\":\"Day book\",\"v\":\"daybook\",\"a\":\"go:daybook\",\"k\":\"\",\"p\":\"Report/Account reports/Books & balances/Day book\"}]}," +
   "{\"s\":\"Outstanding\",\"i\":[" +
    "{\"l\":\"Receivable (outstanding)\",\"v\":\"outstanding\",\"a\":\"os:receivable\",\"k\":\"\",\"p\":\"Report/Account reports/Outstanding/Receivable (outstanding)\"}," +
    "{\"l\":\"Payable (outstanding)\",\"v\":\"outstanding\",\"a\":\"os:payable\",\"k\":\"\",\"p\":\"Report/Account reports/Outstanding/Payable (outstanding)\"}," +
    "{\"l\":\"Credit / debit note matching\",\"v\":\"vouchers\",\"a\":\"ret:match\",\"k\":\"\",\"p\":\"Report/Account reports/Outstanding/Credit / debit note matching\"}]}]}," +
  "{\"s\":\"Stock reports\",\"i\":[" +
   "{\"l\":\"Stock summary\",\"v\":\"stock\",\"a\":\"go:stock\",\"k\":\"\",\"p\":\"Report/Stock reports/Stock summary\"}," +
   "{\"l\":\"Item stock summary (in / out)\",\"v\":\"isummary\",\"a\":\"go:isummary\",\"k\":\"\",\"p\":\"Report/Stock reports/Item stock summary (in / out)\"}," +
   "{\"l\":\"Stock ageing\",\"v\":\"ageing\",\"a\":\"go:ageing\",\"k\":\"\",\"p\":\"Report/Stock reports/Stock ageing\"}," +
   "{\"l\":\"Serial number register\",\"v\":\"items\",\"a\":\"go:items\",\"k\":\"\",\"p\":\"Report/Stock reports/Serial number register\"}]}," +
  "{\"s\":\"Business reports\",\"i\":[" +
   "{\"l\":\"Business report (monthly)\",\"v\":\"reports\",\"a\":\"go:reports\",\"k\":\"\",\"p\":\"Report/Business reports/Business report (monthly)\"}," +
   "{\"l\":\"Activity (audit) log\",\"v\":\"activity\",\"a\":\"go:activity\",\"k\":\"\",\"p\":\"Report/Business reports/Activity (audit) log\"}]}," +
  "\"-\"," +
  "{\"s\":\"Printing\",\"i\":[" +
   "{\"s\":\"Print sales\",\"i\":[" +
    "{\"l\":\"Sales GST bills\",\"v\":\"@bills\",\"a\":\"vp:sales_gst\",\"k\":\"\",\"p\":\"Report/Printing/Print sales/Sales GST bills\"}," +
    "{\"l\":\"Sales bills without GST\",\"v\":\"@bills\",\"a\":\"vp:sales_plain\",\"k\":\"\",\"p\":\"Report/Printing/Print sales/Sales bills without GST\"}," +
    "{\"l\":\"Quotations\",\"v\":\"@quotes\",\"a\":\"vp:quote\",\"k\":\"\",\"p\":\"Report/Printing/Print sales/Quotations\"}," +
    "{\"l\":\"Sales returns\",\"v\":\"@vouchers\",\"a\":\"vp:sales_return\",\"k\":\"\",\"p\":\"Report/Printing/Print sales/Sales returns\"}," +
    "{\"l\":\"Credit notes\",\"v\":\"@vouchers\",\"a\":\"vp:credit\",\"k\":\"\",\"p\":\"Report/Printing/Print sales/Credit notes\"}]}," +
   "{\"s\":\"Print purchase & expense\",\"i\":[" +
    "{\"l\":\"Purchase with GST\",\"v\":\"@stock\",\"a\":\"vp:purchase_gst\",\"k\":\"\",\"p\":\"Report/Printing/Print purchase & expense/Purchase with GST\"}," +
    "{\"l\":\"Purchase without GST\",\"v\":\"@stock\",\"a\":\"vp:purchase_plain\",\"k\":\"\",\"p\":\"Report/Printing/Print purchase & expense/Purchase without GST\"}," +
    "{\"l\":\"Purchase returns\",\"v\":\"@vouchers\",\"a\":\"vp:purchase_return\",\"k\":\"\",\"p\":\"Report/Printing/Print purchase & expense/Purchase returns\"}," +
    "{\"l\":\"Debit notes\",\"v\":\"@vouchers\",\"a\":\"vp:debit\",\"k\":\"\",\"p\":\"Report/Printing/Print purchase & expense/Debit notes\"}," +
    "{\"l\":\"Expense with GST\",\"v\":\"@expenses\",\"a\":\"vp:expense_gst\",\"k\":\"\",\"p\":\"Report/Printing/Print purchase & expense/Expense with GST\"}," +
    "{\"l\":\"Expense without GST\",\"v\":\"@expenses\",\"a\":\"vp:expense_plain\",\"k\":\"\",\"p\":\"Report/Printing/Print purchase & expense/Expense without GST\"}]}," +
   "{\"s\":\"Print accounts\",\"i\":[" +
    "{\"l\":\"Receipts\",\"v\":\"@vouchers\",\"a\":\"vp:receipt\",\"k\":\"\",\"p\":\"Report/Printing/Print accounts/Receipts\"}," +
    "{\"l\":\"Payments\",\"v\":\"@vouchers\",\"a\":\"vp:payment\",\"k\":\"\",\"p\":\"Report/Printing/Print accounts/Payments\"}," +
    "{\"l\":\"Cash / bank vouchers\",\"v\":\"@cash\",\"a\":\"vp:cash\",\"k\":\"\",\"p\":\"Report/Printing/Print accounts/Cash / bank vouchers\"}," +
    "{\"l\":\"Repair job cards\",\"v\":\"@repairs\",\"a\":\"vp:repair\",\"k\":\"\",\"p\":\"Report/Printing/Print accounts/Repair job cards\"}]}," +
  "\"-\"," +
  "{\"l\":\"Voucher printing (all types)\",\"v\":\"vprint\",\"a\":\"go:vprint\",\"k\":\"\",\"p\":\"Report/Printing/Voucher printing (all types)\"}]}]}," +
 "{\"c\":\"G.S.T.\",\"i\":[" +
  "{\"s\":\"Returns & filing\",\"i\":[" +
   "{\"s\":\"GST returns (filing)\",\"i\":[" +
    "{\"l\":\"GSTR-1 · outward supplies\",\"v\":\"gst\",\"a\":\"G:g1\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GST returns (filing)/GSTR-1 · outward supplies\"}," +
    "{\"l\":\"GSTR-3B · summary return & tax\",\"v\":\"gst\",\"a\":\"G:3b\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GST returns (filing)/GSTR-3B · summary return & tax\"}," +
    "{\"l\":\"GSTR-1 + GSTR-3B (full return)\",\"v\":\"gst\",\"a\":\"G:all\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GST returns (filing)/GSTR-1 + GSTR-3B (full return)\"}," +
    "\"-\",{\"l\":\"Annual GST summary (GSTR-9 help)\",\"v\":\"gst\",\"a\":\"G:annual\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GST returns (filing)/Annual GST summary (GSTR-9 help)\"}]}," +
   "{\"s\":\"Download for GST portal\",\"i\":[" +
    "{\"l\":\"GSTR-1 JSON file\",\"v\":\"gst\",\"a\":\"GD:g1\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/Download for GST portal/GSTR-1 JSON file\"}," +
    "{\"l\":\"GSTR-3B JSON file\",\"v\":\"gst\",\"a\":\"GD:3b\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/Download for GST portal/GSTR-3B JSON file\"}," +
    "{\"l\":\"Excel · all GST tables (for CA)\",\"v\":\"gst\",\"a\":\"GD:xlsx\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/Download for GST portal/Excel · all GST tables (for CA)\"}," +
    "{\"l\":\"How to upload on gst.gov.in\",\"v\":\"gst\",\"a\":\"G:dl\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/Download for GST portal/How to upload on gst.gov.in\"}]}," +
   "{\"s\":\"GSTR-1 tables\",\"i\":[" +
    "{\"l\":\"4A · B2B invoices\",\"v\":\"gst\",\"a\":\"G:b2b\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GSTR-1 tables/4A · B2B invoices\"}," +
    "{\"l\":\"5 · B2C large invoices\",\"v\":\"gst\",\"a\":\"G:b2cl\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GSTR-1 tables/5 · B2C large invoices\"}," +
    "{\"l\":\"7 · B2C others (summary)\",\"v\":\"gst\",\"a\":\"G:b2cs\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GSTR-1 tables/7 · B2C others (summary)\"}," +
    "{\"l\":\"9B · Credit / debit notes\",\"v\":\"gst\",\"a\":\"G:cdnr\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GSTR-1 tables/9B · Credit / debit notes\"}," +
    "{\"l\":\"8 · Nil rated / exempt\",\"v\":\"gst\",\"a\":\"G:nil\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GSTR-1 tables/8 · Nil rated / exempt\"}," +
    "{\"l\":\"12 · HSN / SAC summary\",\"v\":\"gst\",\"a\":\"G:hsn\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GSTR-1 tables/12 · HSN / SAC summary\"}," +
    "{\"l\":\"13 · Documents issued\",\"v\":\"gst\",\"a\":\"G:docs\",\"k\":\"\",\"p\":\"G.S.T./Returns & filing/GSTR-1 tables/13 · Documents issued\"}]}]}," +
  "{\"s\":\"Registers & ITC\",\"i\":[" +
   "{\"s\":\"GST registers\",\"i\":[" +
    "{\"l\":\"GST sales register (this return)\",\"v\":\"gst\",\"a\":\"G:sales\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST registers/GST sales register (this return)\"}," +
    "{\"l\":\"GST purchase register (ITC)\",\"v\":\"gst\",\"a\":\"G:purch\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST registers/GST purchase register (ITC)\"}]}," +
   "{\"s\":\"GST sales lists\",\"i\":[" +
    "{\"l\":\"GST sales bills\",\"v\":\"bills\",\"a\":\"T:sales_gst\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST sales lists/GST sales bills\"}," +
    "{\"l\":\"Sales returns (credit notes)\",\"v\":\"vouchers\",\"a\":\"T:sales_return\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST sales lists/Sales returns (credit notes)\"}," +
    "{\"l\":\"Credit notes (by amount)\",\"v\":\"vouchers\",\"a\":\"T:credit\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST sales lists/Credit notes (by amount)\"}]}," +
   "{\"s\":\"GST purchase lists\",\"i\":[" +
    "{\"l\":\"Purchases with GST\",\"v\":\"@stock\",\"a\":\"T:purchase_gst\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST purchase lists/Purchases with GST\"}," +
    "{\"l\":\"Expenses with GST\",\"v\":\"@expenses\",\"a\":\"T:expense_gst\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST purchase lists/Expenses with GST\"}," +
    "{\"l\":\"Purchase returns (debit notes)\",\"v\":\"vouchers\",\"a\":\"T:purchase_return\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST purchase lists/Purchase returns (debit notes)\"}," +
    "{\"l\":\"Debit notes (by amount)\",\"v\":\"vouchers\",\"a\":\"T:debit\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/GST purchase lists/Debit notes (by amount)\"}]}," +
   "{\"s\":\"Input tax credit\",\"i\":[" +
    "{\"l\":\"ITC register · match with GSTR-2B\",\"v\":\"gst\",\"a\":\"G:itc\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/Input tax credit/ITC register · match with GSTR-2B\"}," +
    "{\"l\":\"GSTR-3B Table 4 (ITC to claim) & tax to pay\",\"v\":\"gst\",\"a\":\"G:3b\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/Input tax credit/GSTR-3B Table 4 (ITC to claim) & tax to pay\"}," +
    "{\"l\":\"Credit / debit note matching\",\"v\":\"vouchers\",\"a\":\"ret:match\",\"k\":\"\",\"p\":\"G.S.T./Registers & ITC/Input tax credit/Credit / debit note matching\"}]}]}," +
  "{\"s\":\"GST tools\",\"i\":[" +
   "{\"s\":\"Checks\",\"i\":[" +
    "{\"l\":\"Check before filing\",\"v\":\"gst\",\"a\":\"G:check\",\"k\":\"\",\"p\":\"G.S.T./GST tools/Checks/Check before filing\"}," +
    "{\"l\":\"GSTIN check of parties\",\"v\":\"gst\",\"a\":\"G:gstin\",\"k\":\"\",\"p\":\"G.S.T./GST tools/Checks/GSTIN check of parties\"}," +
    "{\"l\":\"GST filing calendar (due dates)\",\"v\":\"gst\",\"a\":\"G:calendar\",\"k\":\"\",\"p\":\"G.S.T./GST tools/Checks/GST filing calendar (due dates)\"}]}," +
   "{\"s\":\"Filing frequency\",\"i\":[" +
    "{\"l\":\"Filing: monthly\",\"v\":\"gst\",\"a\":\"\",\"k\":\"\",\"p\":\"G.S.T./GST tools/Filing frequency/Filing: monthly\"}," +
    "{\"l\":\"Filing: quarterly (QRMP)\",\"v\":\"gst\",\"a\":\"\",\"k\":\"\",\"p\":\"G.S.T./GST tools/Filing frequency/Filing: quarterly (QRMP)\"}]}," +
   "{\"s\":\"Shop & portal\",\"i\":[" +
    "{\"l\":\"Shop GSTIN & state\",\"v\":\"settings\",\"a\":\"go:settings\",\"k\":\"\",\"p\":\"G.S.T./GST tools/Shop & portal/Shop GSTIN & state\"}," +
    "{\"l\":\"Open GST portal (gst.gov.in)\",\"v\":\"\",\"a\":\"open:https://www.gst.gov.in/\",\"k\":\"\",\"p\":\"G.S.T./GST tools/Shop & portal/Open GST portal (gst.gov.in)\"}]}]}]}," +
 "{\"c\":\"View\",\"i\":[" +
  "{\"s\":\"Dashboards\",\"i\":[" +
   "{\"l\":\"Dashboard\",\"v\":\"overview\",\"a\":\"go:overview\",\"k\":\"\",\"p\":\"View/Dashboards/Dashboard\"}," +
   "{\"l\":\"Task dashboard\",\"v\":\"tasks\",\"a\":\"go:tasks\",\"k\":\"\",\"p\":\"View/Dashboards/Task dashboard\"}]}," +
  "{\"s\":\"Lists\",\"i\":[" +
   "{\"s\":\"Sales lists\",\"i\":[" +
    "{\"l\":\"GST sales bills\",\"v\":\"bills\",\"a\":\"T:sales_gst\",\"k\":\"\",\"p\":\"View/Lists/Sales lists/GST sales bills\"}," +
    "{\"l\":\"Bills without GST\",\"v\":\"bills\",\"a\":\"T:sales_plain\",\"k\":\"\",\"p\":\"View/Lists/Sales lists/Bills without GST\"}," +
    "{\"l\":\"All bills\",\"v\":\"bills\",\"a\":\"T:sales_all\",\"k\":\"\",\"p\":\"View/Lists/Sales lists/All bills\"}," +
    "{\"l\":\"Cancelled bills\",\"v\":\"bills\",\"a\":\"T:sales_cancelled\",\"k\":\"\",\"p\":\"View/Lists/Sales lists/Cancelled bills\"}," +
    "{\"l\":\"Quotations\",\"v\":\"quotes\",\"a\":\"T:quote\",\"k\":\"\",\"p\":\"View/Lists/Sales lists/Quotations\"}," +
    "{\"l\":\"Sales returns\",\"v\":\"vouchers\",\"a\":\"T:sales_return\",\"k\":\"\",\"p\":\"View/Lists/Sales lists/Sales returns\"}," +
    "{\"l\":\"Online orders\",\"v\":\"orders\",\"a\":\"go:orders\",\"k\":\"\",\"p\":\"View/Lists/Sales lists/Online orders\"}]}," +
   "{\"s\":\"Purchase & expense lists\",\"i\":[" +
    "{\"l\":\"Purchases with GST\",\"v\":\"@stock\",\"a\":\"T:purchase_gst\",\"k\":\"\",\"p\":\"View/Lists/Purchase & expense lists/Purchases with GST\"}," +
    "{\"l\":\"Purchases without GST\",\"v\":\"@stock\",\"a\":\"T:purchase_plain\",\"k\":\"\",\"p\":\"View/Lists/Purchase & expense lists/Purchases without GST\"}," +
    "{\"l\":\"Purchase returns\",\"v\":\"vouchers\",\"a\":\"T:purchase_return\",\"k\":\"\",\"p\":\"View/Lists/Purchase & expense lists/Purchase returns\"}," +
    "{\"l\":\"Expenses with GST\",\"v\":\"@expenses\",\"a\":\"T:expense_gst\",\"k\":\"\",\"p\":\"View/Lists/Purchase & expense lists/Expenses with GST\"}," +
    "{\"l\":\"Expenses without GST\",\"v\":\"@expenses\",\"a\":\"T:expense_plain\",\"k\":\"\",\"p\":\"View/Lists/Purchase & expense lists/Expenses without GST\"}," +
    "{\"l\":\"All purchases & expenses\",\"v\":\"money\",\"a\":\"T:money_all\",\"k\":\"\",\"p\":\"View/Lists/Purchase & expense lists/All purchases & expenses\"}]}," +
   "{\"s\":\"Account lists\",\"i\":[" +
    "{\"l\":\"Receipts\",\"v\":\"vouchers\",\"a\":\"T:receipt\",\"k\":\"\",\"p\":\"View/Lists/Account lists/Receipts\"}," +
    "{\"l\":\"Payments\",\"v\":\"vouchers\",\"a\":\"T:payment\",\"k\":\"\",\"p\":\"View/Lists/Account lists/Payments\"}," +
    "{\"l\":\"Credit notes\",\"v\":\"vouchers\",\"a\":\"T:credit\",\"k\":\"\",\"p\":\"View/Lists/Account lists/Credit notes\"}," +
    "{\"l\":\"Debit notes\",\"v\":\"vouchers\",\"a\":\"T:debit\",\"k\":\"\",\"p\":\"View/Lists/Account lists/Debit notes\"}," +
    "{\"l\":\"All vouchers\",\"v\":\"vouchers\",\"a\":\"T:vouchers_all\",\"k\":\"\",\"p\":\"View/Lists/Account lists/All vouchers\"}," +
    "{\"l\":\"Cash book\",\"v\":\"cash\",\"a\":\"go:cash\",\"k\":\"\",\"p\":\"View/Lists/Account lists/Cash book\"}]}," +
   "{\"s\":\"Master lists\",\"i\":[" +
    "{\"l\":\"Parties\",\"v\":\"parties\",\"a\":\"go:parties\",\"k\":\"\",\"p\":\"View/Lists/Master lists/Parties\"}," +
    "{\"l\":\"Items & serial nos.\",\"v\":\"items\",\"a\":\"go:items\",\"k\":\"\",\"p\":\"View/Lists/Master lists/Items & serial nos.\"}," +
    "{\"l\":\"Products\",\"v\":\"listings\",\"a\":\"go:listings\",\"k\":\"\",\"p\":\"View/Lists/Master lists/Products\"}," +
    "{\"l\":\"Repairs\",\"v\":\"repairs\",\"a\":\"go:repairs\",\"k\":\"\",\"p\":\"View/Lists/Master lists/Repairs\"}]}]}," +
  "{\"s\":\"Display\",\"i\":[" +
   "{\"l\":\"Light / dark theme\",\"v\":\"\",\"a\":\"theme\",\"k\":\"\",\"p\":\"View/Display/Light / dark theme\"}," +
   "{\"l\":\"Full screen\",\"v\":\"\",\"a\":\"full\",\"k\":\"F11\",\"p\":\"View/Display/Full screen\"}]}]}," +
 "{\"c\":\"Utility\",\"i\":[" +
  "{\"s\":\"Scan & export\",\"i\":[" +
   "{\"l\":\"Scan & find item / serial no.\",\"v\":\"items\",\"a\":\"scan\",\"k\":\"\",\"p\":\"Utility/Scan & export/Scan & find item / serial no.\"}," +
   "{\"l\":\"Export parties (Excel)\",\"v\":\"parties\",\"a\":\"\",\"k\":\"\",\"p\":\"Utility/Scan & export/Export parties (Excel)\"}," +
   "{\"l\":\"Export items (Excel)\",\"v\":\"items\",\"a\":\"\",\"k\":\"\",\"p\":\"Utility/Scan & export/Export items (Excel)\"}]}," +
  "{\"s\":\"Backup\",\"i\":[" +
   "{\"l\":\"Backup & restore\",\"v\":\"backup\",\"a\":\"go:backup\",\"k\":\"\",\"p\":\"Utility/Backup/Backup & restore\"}," +
   "{\"l\":\"Download backup now\",\"v\":\"backup\",\"a\":\"bkdl\",\"k\":\"\",\"p\":\"Utility/Backup/Download backup now\"}," +
   "{\"l\":\"Back up to Google Drive now\",\"v\":\"backup\",\"a\":\"drive\",\"k\":\"\",\"p\":\"Utility/Backup/Back up to Google Drive now\"}," +
   "{\"l\":\"Backup history\",\"v\":\"backup\",\"a\":\"go:backup\",\"k\":\"\",\"p\":\"Utility/Backup/Backup history\"}]}," +
  "{\"s\":\"Security\",\"i\":[" +
   "{\"l\":\"Lock screen now\",\"v\":\"\",\"a\":\"lock\",\"k\":\"\",\"p\":\"Utility/Security/Lock screen now\"}," +
   "{\"l\":\"Auto lock time\",\"v\":\"\",\"a\":\"locktime\",\"k\":\"\",\"p\":\"Utility/Security/Auto lock time\"}]}," +
  "{\"s\":\"Tools\",\"i\":[" +
   "{\"l\":\"Reload data\",\"v\":\"\",\"a\":\"reload\",\"k\":\"\",\"p\":\"Utility/Tools/Reload data\"}," +
   "{\"l\":\"Keyboard shortcuts\",\"v\":\"\",\"a\":\"keys\",\"k\":\"\",\"p\":\"Utility/Tools/Keyboard shortcuts\"}," +
   "{\"l\":\"Open online shop\",\"v\":\"\",\"a\":\"open:https://x/shop\",\"k\":\"\",\"p\":\"Utility/Tools/Open online shop\"}]}]}]," +
 "\"rights\":{\"overview\":[\"dash\"],\"orders\":[\"orders\"],\"bills\":[\"bills\"],\"quotes\":[\"quotes\"],\"listings\":[\"items\"]," +
  "\"stock\":[\"items\"],\"money\":[\"stock\",\"expenses\"],\"cash\":[\"cash\"],\"reports\":[\"reports\"],\"gst\":[\"gst\"],\"repairs\":[\"repairs\"],\"customers\":[\"customers\"],\"activity\":[\"audit\"],\"settings\":[\"settings\"]," +
  "\"parties\":[\"parties\"],\"vouchers\":[\"vouchers\"],\"returns\":[\"vouchers\"],\"trial\":[\"accounts\"],\"outstanding\":[\"accounts\"],\"daybook\":[\"accounts\"],\"vprint\":[\"bills\",\"quotes\",\"stock\",\"expenses\",\"vouchers\",\"cash\",\"repairs\"]," +
  "\"ledger\":[\"parties\",\"accounts\"],\"items\":[\"items\"],\"ptrial\":[\"accounts\"],\"isummary\":[\"reports\",\"items\"],\"ageing\":[\"reports\",\"items\"]}}",
  null, default) as System.Text.Json.Nodes.JsonObject; } catch { }
                // Reached after a thrown parse or a non-object root. Storing an empty object
                // instead of leaving null means a broken literal is not parsed again on every
                // call. It also means the lookup of menus below always runs on a real object.
                if (menuJson == null) menuJson = new System.Text.Json.Nodes.JsonObject();
            }

            // Holds one pair per category object in menus, in array order. With the current
            // literal there are six: Master, Transaction, Report, G.S.T., View and Utility. A list
            // of pairs, unlike a dictionary, keeps that order and would not reject two categories
            // that share the same c text.
            var r = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,System.Collections.Generic.List<Theme2.Entry>>>();
            // Each yields only the object entries, so a bare string such as "-" placed directly
            // in "menus" is skipped. Separators belong only inside an "i" array.
            foreach (System.Text.Json.Nodes.JsonObject cj in Each(GetArray(menuJson,"menus")))
            {
                // A fresh list for each category and each call, so entries added below for one
                // category never carry into another, and nothing from an earlier call is reused.
                var items = new System.Collections.Generic.List<Theme2.Entry>();
                // AddMenu walks the category's i array. The array mixes submenu objects (s, with
                // their own i), leaf items (l label, v view key, a action, k shortcut text, p
                // slash path) and "-" separators; Report, for example, has separators between its
                // submenus. The tree goes up to three levels below the category, as in
                // Transaction, Sales, Sales bills, Sales with GST. The same action appears under
                // several paths; T:credit sits in Transaction, G.S.T. and View. The p strings
                // repeat the c and s labels, so renaming a submenu leaves its p values unchanged
                // unless they are edited too.
                AddMenu(items, GetArray(cj,"i"), (l,b) => MakeEntry(l,b), "");
                // sales-entry stays first in the Transaction category, only for
                // users with the bills right.
                string catKey = GetString(cj,"c","");
                // Inserting at index 0 puts this entry ahead of everything AddMenu produced,
                // whatever order the JSON uses. The test on catKey is an exact, case-sensitive
                // comparison, so renaming the Transaction category in the literal would drop this
                // entry without any error. Can is evaluated on every call, so a change to the
                // user's bills right shows up the next time Cats runs.
                if (catKey == "Transaction" && Can("bills",'a')) items.Insert(0, MakeEntry("New sales bill (with / without GST)", NewBill));
                // Uses the same exact name match as above, so these entries depend on the
                // category's c text staying Utility. They are appended, so they follow the Scan &
                // export, Backup, Security and Tools submenus that the JSON lists for this
                // category.
                if (catKey == "Utility")
                {
                    // Added without any rights check, unlike the sales-bill entry. The order of
                    // the Add calls below is the order the entries appear in the menu.
                    items.Add(MakeEntry("Customize dashboard", EditDash));
                    // Also added without a check. The MyPassword method group is passed as
                    // MakeEntry's second argument, the same way NewBill is.
                    items.Add(MakeEntry("My password", MyPassword));
                    // Owner is read on every call, so these entries appear or disappear as soon as
                    // its value changes and Cats is called again.
                    if (Owner) items.Add(MakeEntry("Change Admin name", OwnerName)); // owner only
                    // Tested separately from the line above but on the same Owner flag, so in
                    // practice the two owner entries appear as a pair.
                    if (Owner) items.Add(MakeEntry("Change owner username", OwnerUsername)); // owner only
                    // Added last, so Sign out ends the Utility list for every user, whether or not
                    // they are the owner.
                    items.Add(MakeEntry("Sign out", SignOut));
                }
                // The key is the category's c text as read above. Because r is a list, categories
                // keep the order in which they were read.
                r.Add(new System.Collections.Generic.KeyValuePair<string,System.Collections.Generic.List<Theme2.Entry>>(catKey, items));
            }
            // The returned list is new on each call, and only the parsed JSON is cached. Results
            // from Can and Owner are therefore never stale beyond one call.
            return r;
        }
    }
}
