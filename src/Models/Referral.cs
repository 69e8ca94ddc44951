using System;
using System.ComponentModel.DataAnnotations;

namespace Quanovex.Models
{
    /// <summary>
    /// A partner's referral code; the user link is kept in column ApplicationUser_Id.
    /// </summary>
    public class Referral
    {
        [Key]
        public Guid ReferralId { get; set; }
        public string ReferralCode { get; set; }
        public bool IsAttivo { get; set; }
        public string ApplicationUserId { get; set; }
        public virtual ApplicationUser ApplicationUser { get; set; }
    }
}
