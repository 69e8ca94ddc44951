/*
 * Mirrors a JSON response made of a status string and a result that holds a review list.
 * Lower-case, underscored property names match the JSON keys by name. The defaults keep every
 * field non-null before anything is filled.
 */
using System.Collections.Generic;

namespace QuanoVex.Models
{
    public class GooglePlaceResponse
    {
        public Result result { get; set; } = new Result();
        public string status { get; set; } = string.Empty;

        public class Result
        {
            public List<Review> reviews { get; set; } = new List<Review>();
        }

        public class Review
        {
            public string author_name { get; set; } = string.Empty;
            public string profile_photo_url { get; set; } = string.Empty;
            public double rating { get; set; }
            public string text { get; set; } = string.Empty;
        }
    }
}
