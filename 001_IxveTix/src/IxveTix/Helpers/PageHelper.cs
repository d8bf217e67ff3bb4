namespace IxveTix.Helpers;

public static class PageHelper
{
    /// <summary>
    /// Pages draw their own title bar, so the navigation bar is hidden; on iOS the content stays
    /// inside the safe area, clear of the notch and the home indicator.
    /// </summary>
    public static void SetupAreaPage(Page page)
    {
        NavigationPage.SetHasNavigationBar(page, false);
        Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(page, true);
    }
}
