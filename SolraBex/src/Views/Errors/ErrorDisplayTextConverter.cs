/*
 * Turns a transfer error into the localized message shown for it, for use as a one-way WPF binding
 * converter. Convert reads the error's state and, for a few states, the transfer direction, then
 * picks one Translate string. ConvertBack returns null, so a binding using this converter has
 * nothing to write back to its source.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SolraBex.Translations;
using SolraBex.ViewModels.Transfer;
using SolraBex.UXModels.Transfer;

namespace SolraBex.Views.Errors
{
    public class ErrorDisplayTextConverter : IValueConverter
    {
        #region IValueConverter implementation

        object IValueConverter.Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // Starts empty so that a state with no case, or a direction-dependent state whose
            // transfer type is neither Downloading nor Uploading, returns an empty string rather
            // than null.
            var displayedText = "";

            // A null binding value is answered before the cast, so the view shows no text for it.
            if (value == null)
            {
                return "";
            }

            // Direct cast: a non-null value that is not a TransferError throws
            // InvalidCastException here instead of falling back to empty text.
            var transferError = (TransferError) value;
            var errorState = transferError.ErrorState;
            var transferType = transferError.Type;

            switch (errorState)
            {
                // FileIncomplete reuses the failed-to-download text, the same string NetworkError
                // gives for a download.
                case TransferErrorState.FileIncomplete:
                    displayedText = Translate.cloud_drive_desktop_error_display_failed_to_download;
                    break;
                case TransferErrorState.FileInUse:
                    displayedText = Translate.cloud_drive_desktop_error_display_file_in_use;
                    break;
                case TransferErrorState.FileNotFound:
                    displayedText = Translate.cloud_drive_desktop_error_display_file_not_found;
                    break;
                case TransferErrorState.FilePermissionViolation:
                    displayedText = Translate.cloud_drive_desktop_error_display_file_permissions;
                    break;
                case TransferErrorState.FilePutsAccountOverQuota:
                    displayedText = Translate.cloud_drive_desktop_error_display_file_puts_account_over_quota;
                    break;
                case TransferErrorState.FolderPermissionViolation:
                    displayedText = Translate.cloud_drive_desktop_error_display_folder_permissions;
                    break;
                case TransferErrorState.InvalidPath:
                    displayedText = Translate.cloud_drive_desktop_error_display_unsupported_name;
                    break;
                case TransferErrorState.IOFailure:
                    displayedText = Translate.cloud_drive_desktop_error_display_unable_to_read_file;
                    break;
                // NetworkError, ParentDoesNotExist and UnknownError are the only states whose text
                // depends on direction; for example NetworkError with Uploading yields the
                // failed-to-upload text and with Downloading the failed-to-download text.
                case TransferErrorState.NetworkError:
                    if(transferType == TransferType.Downloading)
                    {
                        displayedText = Translate.cloud_drive_desktop_error_display_failed_to_download;
                    }
                    else if(transferType == TransferType.Uploading)
                    {
                        displayedText = Translate.cloud_drive_desktop_error_display_failed_to_upload;
                    }
                    break;
                // ObjectExists and ObjectConflict show the same already-exists message, so the
                // user cannot tell them apart from the text.
                case TransferErrorState.ObjectExists:
                    displayedText = Translate.cloud_drive_desktop_error_display_object_already_exists;
                    break;
                case TransferErrorState.ObjectConflict:
                    displayedText = Translate.cloud_drive_desktop_error_display_object_already_exists;
                    break;
                case TransferErrorState.OutOfStorage:
                    displayedText = Translate.cloud_drive_desktop_error_display_out_of_storage;
                    break;
                case TransferErrorState.AccountOverQuota:
                    displayedText = Translate.cloud_drive_desktop_error_display_over_quota;
                    break;
                case TransferErrorState.ParentDoesNotExist:
                    if (transferType == TransferType.Downloading)
                    {
                        displayedText = Translate.cloud_drive_desktop_error_display_cant_download_files_from_folder;
                    }
                    else if (transferType == TransferType.Uploading)
                    {
                        displayedText = Translate.cloud_drive_desktop_error_display_cant_upload_files_from_folder;
                    }
                    break;
                case TransferErrorState.PathTooLong:
                    displayedText = Translate.cloud_drive_desktop_error_display_path_too_long;
                    break;
                case TransferErrorState.UnknownError :
                    if(transferType == TransferType.Downloading)
                    {
                        displayedText = Translate.cloud_drive_desktop_error_display_unknown_download_error;
                    }
                    else if(transferType == TransferType.Uploading)
                    {
                        displayedText = Translate.cloud_drive_desktop_error_display_unknown_upload_error;
                    }
                    break;
            }

            return displayedText;
        }

        /// <summary>
        /// Null is returned whatever the input, so the target value is never turned back into a
        /// TransferError.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
