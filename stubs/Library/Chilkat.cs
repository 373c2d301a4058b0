// Stand-in for the maker's PELDEBEX.Library.Chilkat helper library (e-mail, MHT and zip helpers
// over the Chilkat component), written on MimeKit and System.IO.Compression (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MimeKit;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.Library.Chilkat
{
    public static class MhtLib
    {
        // Writes the HTML as an MHT (multipart/related with one text/html part) to a new file in
        // tempDir and returns its path.
        public static string ConvertHtmlBodyToMht(HtmlTextItem html, string tempDir)
        {
            Directory.CreateDirectory(tempDir);
            string path = Path.Combine(tempDir, Guid.NewGuid().ToString() + ".mht");

            TextPart htmlPart = new TextPart("html");
            htmlPart.SetText("utf-8", html == null || html.Html == null ? string.Empty : html.Html);
            // Base64 keeps the text byte for byte, line breaks included.
            htmlPart.ContentTransferEncoding = ContentEncoding.Base64;
            MultipartRelated related = new MultipartRelated();
            related.Root = htmlPart;

            using (MimeMessage message = new MimeMessage())
            {
                message.Body = related;
                message.WriteTo(path);
            }
            return path;
        }

        // Reads the HTML part of an MHT file and writes it to a new file in tempDir; returns its path.
        public static string ConvertMhtToHtml(string mhtPath, string tempDir)
        {
            string html = string.Empty;
            using (MimeMessage message = MimeMessage.Load(mhtPath))
            {
                TextPart part = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsHtml)
                    ?? message.BodyParts.OfType<TextPart>().FirstOrDefault();
                if (part != null)
                {
                    // Decoded by hand: TextPart.Text would turn CRLF into LF.
                    using (MemoryStream content = new MemoryStream())
                    {
                        part.Content.DecodeTo(content);
                        Encoding encoding = part.ContentType.CharsetEncoding ?? Encoding.UTF8;
                        html = encoding.GetString(content.ToArray());
                    }
                }
            }

            Directory.CreateDirectory(tempDir);
            string path = Path.Combine(tempDir, Guid.NewGuid().ToString() + ".html");
            File.WriteAllText(path, html);
            return path;
        }
    }

    public enum EmailHeaderType
    {
        UserId,
        EmailDirection,
        OutlookEntryId,
        OutlookFolderId,
        OutlookStoreId
    }

    public static class InternalEmailHeaderType
    {
        public static string GetHeaderName(EmailHeaderType type)
        {
            return "X-Sync-" + type.ToString();
        }
    }

    // An .eml file parsed into memory; the sync ids travel in the X-Sync-* headers.
    public class EmailMsg : IDisposable
    {
        private readonly string m_path;
        private MimeMessage m_message;

        public EmailMsg(string emlPath)
        {
            m_path = emlPath;
            m_message = MimeMessage.Load(emlPath);
        }

        public Guid UserId
        {
            get
            {
                Guid id;
                return Guid.TryParse(GetHeader(EmailHeaderType.UserId), out id) ? id : Guid.Empty;
            }
            set { SetHeader(EmailHeaderType.UserId, value.ToString()); }
        }

        public EmailDirection EmailDirection
        {
            get
            {
                EmailDirection direction;
                return Enum.TryParse(GetHeader(EmailHeaderType.EmailDirection), out direction) ? direction : EmailDirection.Incoming;
            }
            set { SetHeader(EmailHeaderType.EmailDirection, value.ToString()); }
        }

        public string OutlookEntryId
        {
            get { return GetHeader(EmailHeaderType.OutlookEntryId); }
            set { SetHeader(EmailHeaderType.OutlookEntryId, value); }
        }

        public string OutlookFolderId
        {
            get { return GetHeader(EmailHeaderType.OutlookFolderId); }
            set { SetHeader(EmailHeaderType.OutlookFolderId, value); }
        }

        public string OutlookStoreId
        {
            get { return GetHeader(EmailHeaderType.OutlookStoreId); }
            set { SetHeader(EmailHeaderType.OutlookStoreId, value); }
        }

        // The Message-ID header's text as written in the file (angle brackets kept); empty when absent.
        public string MessageId
        {
            get
            {
                string value = m_message.Headers[HeaderId.MessageId];
                return value == null ? string.Empty : value.Trim();
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    m_message.Headers.RemoveAll(HeaderId.MessageId);
                }
                else
                {
                    m_message.Headers[HeaderId.MessageId] = value;
                }
            }
        }

        // The Date header in UTC (whole seconds); without a valid one, the file's last write time (UTC).
        public DateTime EmailDate
        {
            get
            {
                if (m_message.Headers.Contains(HeaderId.Date) && m_message.Date != DateTimeOffset.MinValue)
                {
                    return m_message.Date.UtcDateTime;
                }
                return File.GetLastWriteTimeUtc(m_path);
            }
        }

        public string Subject
        {
            get { return m_message.Subject; }
        }

        public void SaveEmlToFile(string path)
        {
            m_message.WriteTo(path);
        }

        public void Dispose()
        {
            if (m_message != null)
            {
                m_message.Dispose();
                m_message = null;
            }
        }

        private string GetHeader(EmailHeaderType type)
        {
            string value = m_message.Headers[InternalEmailHeaderType.GetHeaderName(type)];
            return value == null ? null : value.Trim();
        }

        private void SetHeader(EmailHeaderType type, string value)
        {
            string name = InternalEmailHeaderType.GetHeaderName(type);
            if (value == null)
            {
                m_message.Headers.RemoveAll(name);
            }
            else
            {
                m_message.Headers[name] = value;
            }
        }
    }

    public class ZipInputArg
    {
        public ZipInputArg(string filePath, string entryName)
        {
            FilePath = filePath;
            EntryName = entryName;
        }

        public string FilePath { get; private set; }

        public string EntryName { get; private set; }
    }

    public class ZipLib : IDisposable
    {
        // Writes a new zip at zipPath holding each file under its entry name.
        public bool CompressFiles(IList<ZipInputArg> files, string zipPath)
        {
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (ZipInputArg file in files)
                {
                    archive.CreateEntryFromFile(file.FilePath, file.EntryName);
                }
            }
            return true;
        }

        public void Dispose()
        {
        }
    }
}
