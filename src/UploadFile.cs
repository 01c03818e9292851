namespace ZenteVik
{
    /// <summary>
    /// Posts a file to the server's upload page (transport mode 3) with the inherited
    /// WebClient.UploadFile.
    /// </summary>
    public class UploadFile : System.Net.WebClient
    {
    }
}
