/*
 * Holds one review for display, and names the author Anonimo by default.
 */
namespace QuanoVex.Dto
{
    public class ReviewDto
    {
        public string AuthorName { get; set; } = "Anonimo";
        public string Text { get; set; }
        public string ProfilePhotoUrl { get; set; }
        public double? Rating { get; set; }
    }
}
