namespace IxdaVan.Model
{
    /// <summary>
    /// A user as the service describes it; stored with its e-mail and password it is an account's
    /// login credential.
    /// </summary>
    public class UserCredential
    {
        public int Id { get; set; }
        public int AccountId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string Password { get; set; }
    }
}
