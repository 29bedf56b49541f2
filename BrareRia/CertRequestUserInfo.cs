/*
 * Groups the client id, user name, machine name and process attached to a certificate request.
 */
namespace BrareRia
{
    public class CertRequestUserInfo
    {
        public int ClientId { get; set; }
        public string UserName { get; set; }
        public string MachineName { get; set; }
        public string Process { get; set; }
    }
}
