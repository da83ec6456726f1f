using FM.Update.Extensions;

namespace RfCertificate
{
    public interface IRfCertificateExtension : IUpdateExtension
    {
        bool ReplaceRfCertificateThumbprint(string thumbprint);
    }
}
