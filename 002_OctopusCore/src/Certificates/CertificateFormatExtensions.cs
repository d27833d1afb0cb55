/*
 * Maps a CertificateFormat value to a file extension by finding the enum field with that value's
 * name through reflection and reading its FileExtensionAttribute. An undefined value, or a field
 * without the attribute, makes FileExtension throw rather than return null.
 */
using System;
using System.Reflection;

namespace Octopus.Core.Certificates
{
    public static class CertificateFormatExtensions
    {
        public static string FileExtension(this CertificateFormat certificateFormat)
        {
            return GetAttribute(certificateFormat).Extension;
        }

        private static FileExtensionAttribute GetAttribute(CertificateFormat certificateFormat)
        {
            return (FileExtensionAttribute)Attribute.GetCustomAttribute(ForValue(certificateFormat), typeof(FileExtensionAttribute));
        }

        private static MemberInfo ForValue(CertificateFormat certificateFormat)
        {
            return typeof(CertificateFormat).GetField(Enum.GetName(typeof(CertificateFormat), certificateFormat));
        }
    }
}
