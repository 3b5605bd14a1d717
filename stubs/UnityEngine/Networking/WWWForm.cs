// Stand-in for UnityEngine.WWWForm (Unity web module): url-encoded or multipart form data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public partial class WWWForm
    {
        private readonly List<FormField> _fields = new List<FormField>();
        private readonly string _boundary = "----Boundary" + Guid.NewGuid().ToString("N");
        private bool _multipart;

        private sealed class FormField
        {
            internal string Name;
            internal byte[] Data;
            internal string FileName;
            internal string MimeType;
        }

        public void AddField(string fieldName, string value)
        {
            _fields.Add(new FormField { Name = fieldName, Data = Encoding.UTF8.GetBytes(value ?? string.Empty), MimeType = "text/plain; charset=\"utf-8\"" });
        }

        internal string ContentType => _multipart ? "multipart/form-data; boundary=\"" + _boundary + "\"" : "application/x-www-form-urlencoded";

        public byte[] data
        {
            get
            {
                if (!_multipart)
                {
                    List<string> parts = new List<string>();
                    foreach (FormField entry in _fields)
                    {
                        parts.Add(Uri.EscapeDataString(entry.Name) + "=" + Uri.EscapeDataString(Encoding.UTF8.GetString(entry.Data)));
                    }
                    return Encoding.UTF8.GetBytes(string.Join("&", parts));
                }
                MemoryStream body = new MemoryStream();
                void Write(string s)
                {
                    byte[] b = Encoding.UTF8.GetBytes(s);
                    body.Write(b, 0, b.Length);
                }
                foreach (FormField entry in _fields)
                {
                    Write("--" + _boundary + "\r\n");
                    Write("Content-Disposition: form-data; name=\"" + entry.Name + "\"" + (entry.FileName != null ? "; filename=\"" + entry.FileName + "\"" : string.Empty) + "\r\n");
                    Write("Content-Type: " + entry.MimeType + "\r\n\r\n");
                    body.Write(entry.Data, 0, entry.Data.Length);
                    Write("\r\n");
                }
                Write("--" + _boundary + "--\r\n");
                return body.ToArray();
            }
        }
    }
}
