/*
 * Builds a three-slide onboarding carousel whose items come from the OnboardingData list. Its
 * start command either finishes first-run setup and opens the main page, or simply closes the
 * carousel. On first run, the command sets and saves the first-run flag, creates MainPage, stores
 * it as the app's home page and pushes it. Either way it then removes this page from the
 * navigation stack.
 */
using IxveTix.Controls;
using IxveTix.Helpers;
using DaldaDex.Localization;
namespace IxveTix.Pages;
public partial class OnboardingPage : ContentPage
{
    private List<Image> imgList;
    public OnboardingPage()
    {
        PageHelper.SetupAreaPage(this);
        this.InitializeComponent();
        this.OnStartClick = new Command(StartButton_Clicked);
        
        OnboardingData = new List<OnboardingPageData>()
        {
            new OnboardingPageData()
            {
                Title = "IxveTix App",
                SubTitle = "The Map Collector",
                Description = TextResource.OnboardText1
            },
            new OnboardingPageData()
            {
                Title = "Offline Data Storage",
                Description = TextResource.OnboardText2
            },
            new OnboardingPageData()
            {
                Title = "Collection of Data",
                Description = TextResource.OnboardText3,
                ShowStartButton = true
            }
        };
        
        carouselView.ItemsSource = OnboardingData;

    }

    public Command OnStartClick { get; set; }

    public List<OnboardingPageData> OnboardingData { get; set; }

    /// <summary>
    /// Wired to OnStartClick in the constructor; the data list is assigned to the carousel before
    /// the page is shown.
    /// </summary>
    async void StartButton_Clicked()
    {
        if (!GlobalStorage.Settings.IsAppNotFirstTime)
        {
            // The flag is set and persisted before any navigation happens, so it is already saved
            // even if the push fails.
            GlobalStorage.Settings.IsAppNotFirstTime = true;
            GlobalStorage.SaveSettings();
            DaldaDex.App.HomePage = new MainPage();
            await this.Navigation.PushAsync(DaldaDex.App.HomePage);
        }
        // Runs in both branches; when the flag was already set, removing this page just uncovers
        // whatever page lies beneath it in the stack.
        this.Navigation.RemovePage(this);
    }
}

public class OnboardingPageData
{
    public string Title { get; set; }
    public string SubTitle { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Of the three slides built in the constructor, only the last sets this to true.
    /// </summary>
    public bool ShowStartButton { get; set; }
}
