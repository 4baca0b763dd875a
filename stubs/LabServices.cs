// Stand-in for two servers of other programs, for runs and tests on loopback only:
// - the lab system's report service: POST /report?...id=<TEST_ID> answers the Base64 of a one-page
//   PDF made for the request, whose text names the TEST_ID value received;
// - the messaging API: /send takes to, text, user, password and document from the query (URL mode)
//   or, with a JSON body, from the body over the query (JSON mode). URL mode answers -1 when user or
//   password is not the one given at start; JSON mode answers 401 when the Authentication header is
//   not the key given at start. An accepted message is appended to the record file
//   (to, text, document, tab-separated) and answered with a message id.
// Usage: mono LabServices.exe <port> <user> <password> <authKey> <recordFile>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

public class LabServices
{
    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        int messageCount = 0;
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string answer;
            if (request.Url.AbsolutePath == "/report")
            {
                answer = Convert.ToBase64String(MakePdf("Lab report of test " + request.QueryString["id"]));
            }
            else
            {
                Dictionary<string, string> fields = new Dictionary<string, string>();
                foreach (string key in request.QueryString.AllKeys)
                {
                    fields[key ?? ""] = request.QueryString[key];
                }
                bool json = (request.ContentType ?? "").StartsWith("application/json");
                if (json)
                {
                    foreach (KeyValuePair<string, object> field in (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body))
                    {
                        fields[field.Key] = Convert.ToString(field.Value);
                    }
                }
                if (json && request.Headers["Authentication"] != args[3])
                {
                    context.Response.StatusCode = 401;
                    answer = "Unauthorized";
                }
                else if (!json && (Field(fields, "user") != args[1] || Field(fields, "password") != args[2]))
                {
                    answer = "-1";
                }
                else
                {
                    messageCount++;
                    File.AppendAllText(args[4], Field(fields, "to") + "\t" + Field(fields, "text") + "\t" + Field(fields, "document") + "\n");
                    answer = "MSG" + messageCount;
                }
            }
            byte[] data = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }

    static string Field(Dictionary<string, string> fields, string key)
    {
        string value;
        return fields.TryGetValue(key, out value) ? value : "";
    }

    /// <summary>
    /// A one-page PDF showing the text, with the cross-reference table a reader needs.
    /// </summary>
    static byte[] MakePdf(string text)
    {
        string content = "BT /F1 14 Tf 50 780 Td (" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
        StringBuilder xref = new StringBuilder("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
        for (int i = 0; i < objects.Length; i++)
        {
            xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
            pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
        }
        int xrefStart = pdf.Length;
        pdf.Append(xref).Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xrefStart + "\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
