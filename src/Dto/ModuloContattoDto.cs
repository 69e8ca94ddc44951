/*
 * Carries the name, email, phone and message sent through a contact form.
 */
namespace QuanoVex.Dto
{
    public class ModuloContattoDto
    {
        public string NomeCompleto { get; set; }
        public string Email { get; set; }
        public string Telefono { get; set; }
        public string Messaggio { get; set; }
    }
}
