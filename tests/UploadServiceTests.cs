/*
 * Tests a running upload web service as a client, sending SOAP 1.1 requests over HTTP in two
 * modes: "local" on TEST_PORT and "wcf" on the port two above it. The untyped Call builds the
 * envelope, posts it and returns the method's Response element. Typed helpers sit on top of it:
 * they encode text as UTF-8 base64 and read err_flag and the Result value. Local tests then read
 * the stored files straight from TEST_SITES/<mode>.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace NorveVia.Tests
{
    /// <summary>
    /// Вызывает веб-методы сервиса, запущенного tests/run, как клиент: SOAP 1.1 по HTTP
    /// </summary>
    public class UploadServiceTests
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Ns = "http://www.uploads.example/";
        private static readonly HttpClient Http = new HttpClient();
        private static readonly string Sites = Environment.GetEnvironmentVariable("TEST_SITES");
        /// <summary>
        /// If TEST_PORT is unset or not a number, Int32.Parse throws in the static initializer, and
        /// every test in the class then fails with a TypeInitializationException.
        /// </summary>
        private static readonly int Port = Int32.Parse(Environment.GetEnvironmentVariable("TEST_PORT"));
        private const string Local = "local";
        private const string Wcf = "wcf";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own 32-hex-digit value,
        /// and the names it uploads don't collide with other tests or earlier runs.
        /// </summary>
        private readonly string unique = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Вызывает веб-метод сервиса в режиме mode и дает элемент ответа
        /// </summary>
        private static XElement Call(string mode, string method, params object[] args)
        {
            // For example, a TEST_PORT of 5000 sends local calls to 5000 and wcf calls to 5002.
            int port = mode == Local ? Port : Port + 2;
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Ns + method, args)));
            var request = new HttpRequestMessage(HttpMethod.Post, String.Format("http://127.0.0.1:{0}/UploadService.asmx", port));
            request.Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml");
            // The SOAPAction value is the namespace name followed by the method name, wrapped in
            // double quotes.
            request.Headers.Add("SOAPAction", String.Format("\"{0}{1}\"", Ns.NamespaceName, method));
            // The HTTP status is never checked; a fault reply has no Response element, so the
            // Single below throws and the test fails.
            string response = Http.Send(request).Content.ReadAsStringAsync().Result;
            return XDocument.Parse(response).Descendants(Ns + method + "Response").Single();
        }

        /// <summary>
        /// The value may be a plain value or a sequence of XElements; a sequence becomes nested
        /// children, which is how UploadMulti sends arrays.
        /// </summary>
        private static XElement Arg(string name, object value)
        {
            return new XElement(Ns + name, value);
        }

        /// <summary>
        /// Вызывает веб-метод с флагом ошибки и дает его результат
        /// </summary>
        private static string Call(string mode, string method, out byte err_flag, params object[] args)
        {
            XElement response = Call(mode, method, args);
            // Element returns null when err_flag is absent, so a reply without the flag fails with
            // NullReferenceException.
            err_flag = Byte.Parse(response.Element(Ns + "err_flag").Value);
            return response.Element(Ns + method + "Result").Value;
        }

        private static string Upload(string mode, string fName, string text, out byte err_flag)
        {
            // The text travels as UTF-8 bytes in base64; for example, "ab" is sent as "YWI=".
            return Call(mode, "UploadFile", out err_flag, Arg("fName", fName), Arg("data", Convert.ToBase64String(Encoding.UTF8.GetBytes(text))));
        }

        private static string GetFile(string mode, string fName, out byte err_flag)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(Call(mode, "GetFile", out err_flag, Arg("fName", fName))));
        }

        private static string RemoveFile(string mode, string fName, out byte err_flag)
        {
            return Call(mode, "RemoveFile", out err_flag, Arg("fName", fName));
        }

        private static XElement UploadMulti(string mode, string[] fNames, string[] texts)
        {
            // The two arrays are sent without checking that their lengths match, so a test can
            // pass more names than data items.
            return Call(mode, "UploadMultiFile",
                Arg("fNames", fNames.Select(n => Arg("string", n))),
                Arg("filesData", texts.Select(t => Arg("base64Binary", Convert.ToBase64String(Encoding.UTF8.GetBytes(t))))));
        }

        private static string SitePath(string mode, string name)
        {
            // The service returns names with backslashes; for example, "uploads\a\x\7_f.txt" in
            // local mode becomes Sites/local/uploads/a/x/7_f.txt on disk.
            return Path.Combine(Sites, mode, name.Replace('\\', '/'));
        }

        [Fact]
        public void Test_AnswersSuccess()
        {
            Assert.Equal("Upload Service Success", Call(Local, "Test").Element(Ns + "TestResult").Value);
        }

        [Fact]
        public void Local_UploadFile_StoresUnderUploads()
        {
            byte err_flag;
            string withDirs = Upload(Local, String.Format("a\\{0}\\f.txt", unique), "с каталогами", out err_flag);
            Assert.Equal(0, err_flag);
            // In local mode the directories are kept under uploads, and the file name gets a
            // digits-and-underscore prefix.
            Assert.Matches(String.Format(@"^uploads\\a\\{0}\\\d+_f\.txt$", unique), withDirs);
            Assert.Equal("с каталогами", File.ReadAllText(SitePath(Local, withDirs)));

            string byName = Upload(Local, unique + ".txt", "без каталогов", out err_flag);
            Assert.Equal(0, err_flag);
            // A bare file name goes under uploads\default\ followed by today's date as yyyyMMdd.
            Assert.Matches(String.Format(@"^uploads\\default\\{0}\\\d+_{1}\.txt$", DateTime.Now.ToString("yyyyMMdd"), unique), byName);
            Assert.Equal("без каталогов", File.ReadAllText(SitePath(Local, byName)));
        }

        [Fact]
        public void Local_UploadMultiFile_StoresEach()
        {
            XElement response = UploadMulti(Local, new[] { unique + "\\1.txt", unique + "\\2.txt" }, new[] { "один", "два" });
            string[] names = response.Element(Ns + "UploadMultiFileResult").Elements().Select(e => e.Value).ToArray();
            // err_flags comes back as base64 bytes, with one flag per file.
            Assert.Equal(new byte[] { 0, 0 }, Convert.FromBase64String(response.Element(Ns + "err_flags").Value));
            Assert.Equal("один", File.ReadAllText(SitePath(Local, names[0])));
            Assert.Equal("два", File.ReadAllText(SitePath(Local, names[1])));
        }

        [Fact]
        public void Local_GetFile_GivesBackUploaded()
        {
            byte err_flag;
            string name = Upload(Local, unique + "\\get.txt", "содержимое", out err_flag);
            Assert.Equal("содержимое", GetFile(Local, name, out err_flag));
            Assert.Equal(0, err_flag);
        }

        [Fact]
        public void Local_RemoveFile_RemovesUploaded()
        {
            byte err_flag;
            string name = Upload(Local, unique + "\\remove.txt", "удаляемый", out err_flag);
            Assert.Equal("Файл успешно удален", RemoveFile(Local, name, out err_flag));
            Assert.Equal(0, err_flag);
            Assert.False(File.Exists(SitePath(Local, name)));
            // Once the file is removed, fetching the same name must set err_flag to 1.
            GetFile(Local, name, out err_flag);
            Assert.Equal(1, err_flag);
        }

        [Fact]
        public void Local_ErrorPaths()
        {
            byte err_flag;
            // The name tmp.tmp is returned unchanged and still reports success.
            Assert.Equal("tmp.tmp", Upload(Local, "tmp.tmp", "временный", out err_flag));
            Assert.Equal(0, err_flag);

            // A name that climbs above the upload root with .. segments must be refused with
            // err_flag 1.
            Upload(Local, String.Format("..\\..\\{0}.txt", unique), "снаружи", out err_flag);
            Assert.Equal(1, err_flag);

            XElement response = UploadMulti(Local, new[] { "1.txt", "2.txt" }, new[] { "один" });
            // With two names but only one data item, err_flags holds a single byte of 1 rather
            // than one flag per name.
            Assert.Equal(new byte[] { 1 }, Convert.FromBase64String(response.Element(Ns + "err_flags").Value));

            // A name under uploads that was never written makes both GetFile and RemoveFile report
            // an error.
            GetFile(Local, String.Format("uploads\\{0}.txt", unique), out err_flag);
            Assert.Equal(1, err_flag);
            RemoveFile(Local, String.Format("uploads\\{0}.txt", unique), out err_flag);
            Assert.Equal(1, err_flag);
        }

        [Fact]
        public void Wcf_Upload_GoesThroughUploadService()
        {
            byte err_flag;
            Assert.Equal(String.Format("u{0}\\f.txt", unique), Upload(Wcf, String.Format("u{0}\\b\\f.txt", unique), "файл", out err_flag));
            Assert.Equal(0, err_flag);
            // A bare name goes under default\ with no date and no prefix.
            Assert.Equal(String.Format("default\\{0}.txt", unique), Upload(Wcf, unique + ".txt", "файл", out err_flag));

            // tmp.tmp with empty data passes through unchanged, and its flag is 0.
            XElement response = UploadMulti(Wcf, new[] { String.Format("m{0}\\1.txt", unique), "tmp.tmp" }, new[] { "один", "" });
            Assert.Equal(new[] { String.Format("m{0}\\1.txt", unique), "tmp.tmp" }, response.Element(Ns + "UploadMultiFileResult").Elements().Select(e => e.Value));
            Assert.Equal(new byte[] { 0, 0 }, Convert.FromBase64String(response.Element(Ns + "err_flags").Value));
        }

        [Fact]
        public void Wcf_GetFile_GivesBackUploaded()
        {
            byte err_flag;
            string name = Upload(Wcf, String.Format("g{0}\\get.txt", unique), "содержимое", out err_flag);
            Assert.Equal("содержимое", GetFile(Wcf, name, out err_flag));
            Assert.Equal(0, err_flag);

            // Fetching a name that was never uploaded sets err_flag to 1.
            GetFile(Wcf, String.Format("g{0}\\none.txt", unique), out err_flag);
            Assert.Equal(1, err_flag);
        }

        [Fact]
        public void Wcf_RemoveFile_AnswersSuccess()
        {
            byte err_flag;
            // Removal in wcf mode reports success even for a file that was never uploaded.
            Assert.Equal("Файл успешно удален", RemoveFile(Wcf, unique + "\\any.txt", out err_flag));
            Assert.Equal(0, err_flag);
        }

        [Fact]
        public void Errors_AreLogged()
        {
            byte err_flag;
            Upload(Local, String.Format("..\\..\\{0}.txt", unique), "снаружи", out err_flag);
            // The refused upload must leave its original name in logs/upload.log under the local
            // site.
            Assert.Contains(String.Format("Ошибка загрузки файла ..\\..\\{0}.txt", unique), File.ReadAllText(SitePath(Local, "logs/upload.log")));
        }
    }
}
