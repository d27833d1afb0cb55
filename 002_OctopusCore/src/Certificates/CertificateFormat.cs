/*
 * Maps a CertificateFormat value to a file extension by reading the FileExtensionAttribute placed
 * on the matching enum field.
 */
using System;
using System.Reflection;
namespace Octopus.Core.Certificates
{
    public static class CertificateFormatExtensionMethods
    {
        public static string FileExtension(this CertificateFormat certificateFormat)
        {
            var attr = GetAttribute(certificateFormat);

            return attr.Extension;
        }

        static FileExtensionAttribute GetAttribute(CertificateFormat certificateFormat)
        {
            return (FileExtensionAttribute)Attribute.GetCustomAttribute(ForValue(certificateFormat), typeof(FileExtensionAttribute));
        }

        static MemberInfo ForValue(CertificateFormat certificateFormat)
        {
            // Uses reflection on the field that has the value's name. A value with no named member
            // makes GetName return null, and a field without the attribute makes FileExtension
            // fail on a null attribute.
            return typeof(CertificateFormat).GetField(Enum.GetName(typeof(CertificateFormat), certificateFormat));
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    class FileExtensionAttribute : Attribute
    {
        public FileExtensionAttribute(string extension)
        {
            Extension = extension;
        }

        public string Extension { get; }
    }
}
