// Stand-in for the Rebex POP3 client: the code's POP3 sessions run on MailKit's Pop3Client.
namespace Rebex.Net
{
    public class Pop3 : MailKit.Net.Pop3.Pop3Client
    {
    }
}
