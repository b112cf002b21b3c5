namespace SollaVo;

/// <summary>App-wide handles: the main window that the admin panel draws into.</summary>
static class Store
{
    public static MainWindow Win = null!;
}
