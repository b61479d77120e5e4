// Replacement for the IPAddressControl library's address box: a plain TextBox whose Text is the dotted address.
namespace IPAddressControlLib
{
    public class IPAddressControl : System.Windows.Forms.TextBox
    {
    }
}
