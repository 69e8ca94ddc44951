/*
 * Holds a profile's id, full and split names, email and mobile phone as plain strings, each
 * possibly null.
 */
using System.Web;

namespace Quanovex.Dto
{
    public class GoogleProfileDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Given_Name { get; set; }
        public string Family_Name { get; set; }
        public string Email { get; set; }

        public string MobilePhone { get; set; }
    }
}
