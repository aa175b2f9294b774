/*
 * Builds the localized "uploaded X of Y" message from five bound values: items uploaded, total
 * items, whether the size limit was exceeded, and two account-holder flags. Within limit, it uses
 * the non-overquota text. Over limit, it uses the prime text only when both account flags are set,
 * and the non-prime text otherwise. Counts are formatted with "n0" using the thread's current
 * culture, not the culture argument; for example, 1234 becomes "1,234" under en-US.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SolraBex.Translations;

namespace SolraBex.Markup
{
    class UploadIncompleteXofYConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Needs at least five values of exactly these types; a boxed long in the first slot
            // does not match int. If any type check fails, for example while a binding is still
            // unset, the result is an empty string.
            if (values[0] is int && values[1] is long && values[2] is bool && values[3] is bool && values[4] is bool)
            {
                var itemsUploaded = (int)values[0];
                var totalItems = (long)values[1];
                var totalSizeLimitExceeded = (bool)values[2];
                var primaryAccountHolder = (bool)values[3];
                var transitoryAccountHolder = (bool)values[4];

                if (totalSizeLimitExceeded == false)
                {
                    var result = Translate.cloud_drive_desktop_growl_upload_incomplete_non_overquota; 
                    return string.Format(result, itemsUploaded.ToString("n0"), totalItems.ToString("n0"));
                }
                else 
                {
                    // Example: over limit, primary true and transitory false falls through to the
                    // non-prime text below.
                    if (primaryAccountHolder)
                    {
                        if (transitoryAccountHolder)
                        {
                            var resultNewTransitoryAccountHolder = Translate.cloud_drive_desktop_growl_upload_incomplete_overquota_prime_1; 

                            return string.Format(
                                resultNewTransitoryAccountHolder,
                                itemsUploaded.ToString("n0"),
                                totalItems.ToString("n0"));
                        }
                    }

                    var resultNewNonTransitoryAccountHolder = Translate.cloud_drive_desktop_growl_upload_incomplete_overquota_non_prime_1; 

                    return string.Format(
                        resultNewNonTransitoryAccountHolder,
                        itemsUploaded.ToString("n0"),
                        totalItems.ToString("n0"));
                }
            }

            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Returns null, so the converter supports one-way bindings only.
            return null;
        }
    }
}
