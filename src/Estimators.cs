namespace SollaVo;

/// <summary>The wizards' live answers.</summary>
internal static class Estimators
{
    /// <summary>The wizard's "answer" template in content.json, filled from its field values.</summary>
    public static string Compute(string id, Dictionary<string, string> vals) =>
        AppStore.Fill(AppStore.ToDisplayString(AppStore.GetObject("wizards")[id]?["answer"]), vals);
}
