/*
 * What newer SDKs generate for WinForms apps, written out for net48: visual styles on and the
 * GDI+ text rendering default off, before the first form is made.
 */
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
