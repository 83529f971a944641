/*
 * Plain data classes with no logic, whose string properties default to empty rather than null so
 * that JSON missing a field still gives usable values. The two classes spell matching fields
 * differently (UserName and Username, Id and ClientId), so copying a LoginClient into a
 * ClientModel has to go field by field.
 */
namespace ClassroomCrossApp.Models
{
    /// <summary>
    /// The portal's sign-in reply (ResultDto.ReturnData); stored Base64-encoded as LoginInfoPass.
    /// </summary>
    public class LoginClient
    {
        public int Id { get; set; }
        public string UserName { get; set; } = "";
        public string Token { get; set; } = "";
        public string SchoolCode { get; set; } = "";
        public string SchoolFullName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string LocationName { get; set; } = "";
        public string Il { get; set; } = "";
        public string Ilce { get; set; } = "";
    }

    /// <summary>
    /// Sent as JSON in the hub URL's client parameter.
    /// </summary>
    public class ClientModel
    {
        public string Username { get; set; } = "";
        public string DesktopName { get; set; } = "";
        public string SchoolCode { get; set; } = "";
        public string SchoolFullName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public int ClientId { get; set; }
        public string LocationName { get; set; } = "";
        public string Il { get; set; } = "";
        public string Ilce { get; set; } = "";
    }
}
