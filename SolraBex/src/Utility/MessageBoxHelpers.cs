/*
 * Asks the user, through up to two modal Yes/No boxes owned by the main window, whether active
 * transfers may be cancelled, and returns the answer. Downloads are checked first, then uploads; a
 * prompt appears only when its transfer is Running or Paused. The message text depends on why the
 * transfers would stop, while each box keeps a fixed header per direction.
 */
using System.Windows;
using SolraBex.ViewModels.Transfer;

namespace SolraBex.Utility
{
    public static class MessageBoxHelpers
    {
        /// <summary>
        /// Returns None when neither state is Running or Paused, because no box is shown; otherwise
        /// it returns the answer to the last box shown. For example, downloads Running answered Yes
        /// and uploads Paused answered No yields No.
        /// </summary>
        public static MessageBoxResult CancelUploadDownloads(TransferState downloadState, TransferState uploadState, CancelUploadDownloadsMsgTypes msgType)
        {
            // Starting at None lets the upload check pass when no download prompt was shown.
            MessageBoxResult confirmClose = MessageBoxResult.None;

            // check Download tracker
            if (downloadState == TransferState.Running || downloadState == TransferState.Paused)
            {
                //confirm the user truly wants to close
                string confirm = "";
                switch (msgType)
                {
                    case CancelUploadDownloadsMsgTypes.UserCanceled :
                        confirm = Translations.Translate.cloud_drive_desktop_msgbox_txt_user_cancelled_downloading;
                        break;
                    case CancelUploadDownloadsMsgTypes.SignOut :
                        confirm = Translations.Translate.cloud_drive_desktop_msgbox_txt_user_sign_out_while_downloading;
                        break;
                    case CancelUploadDownloadsMsgTypes.Closing :
                    // Closing and any other enum value share the generic confirm-cancel text.
                    default :
                        confirm = Translations.Translate.cloud_drive_desktop_msgbox_txt_confirm_cancel_while_downloading;
                        break;
                }
                string confirmHeader = Translations.Translate.cloud_drive_desktop_msgbox_downloading_header_txt;
                MessageBoxButton button = MessageBoxButton.YesNo;
                MessageBoxImage icon = MessageBoxImage.Exclamation;
                // No is passed as the default result, so pressing Enter declines.
                confirmClose = MessageBox.Show(System.Windows.Application.Current.MainWindow, confirm, confirmHeader, button, icon, MessageBoxResult.No);
            }

            // check Upload tracker; after a "No" for the downloads the answer stands, so the
            // upload prompt is not shown.
            if ((uploadState == TransferState.Running || uploadState == TransferState.Paused) && confirmClose != MessageBoxResult.No)
            {
                //confirm the user truly wants to close
                string confirm = "";
                switch (msgType)
                {
                    case CancelUploadDownloadsMsgTypes.UserCanceled:
                        confirm = Translations.Translate.cloud_drive_desktop_msgbox_txt_user_cancelled_uploading;
                        break;
                    case CancelUploadDownloadsMsgTypes.SignOut:
                        confirm = Translations.Translate.cloud_drive_desktop_msgbox_txt_user_sign_out_while_uploading;
                        break;
                    case CancelUploadDownloadsMsgTypes.Closing:
                    default:
                        confirm = Translations.Translate.cloud_drive_desktop_msgbox_txt_confirm_cancel_while_uploading;
                        break;
                }
                string confirmHeader = Translations.Translate.cloud_drive_desktop_msgbox_uploading_header_txt;
                MessageBoxButton button = MessageBoxButton.YesNo;
                MessageBoxImage icon = MessageBoxImage.Exclamation;
                // This overwrites a Yes from the download prompt, so a Yes result means every
                // shown prompt was accepted.
                confirmClose = MessageBox.Show(System.Windows.Application.Current.MainWindow, confirm, confirmHeader, button, icon, MessageBoxResult.No);
            }

            return confirmClose;
        }
    }
}
