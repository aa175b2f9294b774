/*
 * Answers whether an account response lists a given plan by scanning its benefits for a name,
 * compared ordinally and without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolraBex.Services.CDS
{
    /// <summary>
    /// The account's plans, read from the benefits the account answers list (AccountViewModel).
    /// </summary>
    public partial class CDSService
    {
        /// <summary>
        /// IsPrimeAvailableForRegion checks this same name, against a different response type.
        /// </summary>
        private const string MembershipBenefit = "Membership"; // the membership plan that HasPrime asks about
        private const string UnlimitedPhotosBenefit = "UnlimitedPhotos";
        private const string UnlimitedEverythingBenefit = "UnlimitedEverything";

        public bool IsPrimeAvailableForRegion(CDSGetAvailableBenefitsResponse response)
        {
            return HasBenefit(response.benefits, MembershipBenefit);
        }

        public bool HasPrime(CDSGetQuotaResponse response)
        {
            return HasBenefit(response.benefits, MembershipBenefit);
        }

        public bool HasUnlimitedPhotos(CDSGetQuotaResponse response)
        {
            return HasBenefit(response.benefits, UnlimitedPhotosBenefit);
        }

        public bool HasUnlimitedEverything(CDSGetQuotaResponse response)
        {
            return HasBenefit(response.benefits, UnlimitedEverythingBenefit);
        }

        /// <summary>
        /// A null benefits list gives false rather than throwing, but the response passed to each
        /// caller must not be null. For example, an item named "membership" matches
        /// MembershipBenefit.
        /// </summary>
        private static bool HasBenefit(IEnumerable<CDSBenefitItem> benefits, string name)
        {
            return benefits != null && benefits.Any(item => string.Equals(item.benefit, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
