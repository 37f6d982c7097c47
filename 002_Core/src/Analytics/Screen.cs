/*
 * Lists the app's screens, from track lists and settings pages to help, feedback and the
 * configuration wizard steps. Values are numbered from zero in declared order, so inserting a
 * member shifts every value after it.
 */
namespace Core.Analytics
{
    public enum Screen
    {
        Playlist,
        Shortlist,
        GetMusic,
        BuyShortlist,
        Search,
        TagTrack,
        Statistics,
        ManageDevices,
        GeneralSettings,
        WhoIFollow,
        SourceSettings,
        FilterSettings,
        NetworkSettings,
        AboutApp,
        Chat,
        WhatsNew,
        NewsletterSignup,
        DiscussOnFacebook,
        MyProfile,
        SupportFAQs,
        SendFeedback,
        ConfigWizardCreateAccount, 
        ConfigWizardWelcome,
        ConfigWizardSources,
        ConfigWizardGenres,
        ConfigWizardQuality,
        ConfigWizardDig
    }
}
