using System.Windows;
using SolraBex.Configuration;
using SolraBex.Translations;
using SolraBex.Utility;

namespace SolraBex.Views.About
{
    /// <summary>
    /// The About box: the version, the copyright and the legal and feedback links. Its close
    /// button is the cancel button, so it ends the dialog.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(LinkCommandFactory linkFactory)
        {
            InitializeComponent();
            VersionText.Text = string.Format(Translate.cloud_drive_desktop_dotnet_about_view_version_format, ClientInfo.Version.Value);
            TermsOfUseLink.Command = linkFactory.GetCommand(UserLink.TermsOfUse);
            PrivacyNoticeLink.Command = linkFactory.GetCommand(UserLink.PrivacyNotice);
            ThirdPartyLicensesLink.Command = linkFactory.GetCommand(UserLink.ThirdPartyLicenses);
            SendFeedbackLink.Command = linkFactory.GetCommand(UserLink.SendFeedback);
        }
    }
}
