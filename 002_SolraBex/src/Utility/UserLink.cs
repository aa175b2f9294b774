#region

using SolraBex.Configuration;

#endregion

namespace SolraBex.Utility
{
    /// <summary>
    /// Links the client can open for the user.
    /// </summary>
    public enum UserLink
    {
        TermsOfUse,
        TermsOfUseFlagPage,
        PrivacyNotice,
        ThirdPartyLicenses,
        SendFeedback,
        ForgotPassword,
        NewAccount,
        ManageStorage,
        CDWebFiles,
        CDWebPhotos,
        HelpPage,
        LearnMorePrime
    }
}
