/*
 * Names the links the app opens and holds a remotely configurable table of their addresses.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using SolraBex.Configuration;

#endregion

namespace SolraBex.Utility
{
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

    /// <summary>
    /// The address of each UserLink, keyed by its name; {0} takes the domain that LinkCommandFactory.GetLink picks.
    /// </summary>
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class UserLinks
    {
        /// <summary>
        /// Defaults come from the enum itself. Each member name maps to
        /// Constants.DesktopUriNamespaceFormat followed by the lowercase name, so TermsOfUse maps
        /// to that format plus termsofuse. A member added to UserLink therefore gets a default
        /// entry with no further change here.
        /// </summary>
        public static readonly Configurable<Dictionary<string, string>> LinkFormats = new Configurable<Dictionary<string, string>>(() => LinkFormats,
            Enum.GetNames(typeof(UserLink)).ToDictionary(name => name, name => Constants.DesktopUriNamespaceFormat + name.ToLowerInvariant()));
    }
}
