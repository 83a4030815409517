/*
 * Checks the shared utility classes one test at a time: salted SHA-256 hashing, RC4 round trips, a
 * stream that unpacks gzip data written to it, template folder and value resolution, and file
 * serialization. Tests that touch the disk use fresh temporary paths, so runs do not see each
 * other's files.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using LANDETRO.Common.Utilities;
using LANDETRO.Common.Utilities.Cryptography.RC4;
using LANDETRO.Common.Utilities.TemplateResolver;
using Xunit;

namespace LANDETRO.Tests
{
    public class CommonUtilitiesTests
    {
        [Fact]
        public void HashIsUpperHexOfTheJoinedArguments()
        {
            // The two-argument call must equal hashing the joined text, so "pass" and "salt" hash
            // as "passsalt". 64 characters is 32 bytes in hex, and swapping the arguments must
            // give a different hash.
            string hash = Hash.ComputeSHA256("pass", "salt");
            Assert.Equal(64, hash.Length);
            Assert.Equal(hash, Hash.ComputeSHA256("passsalt"));
            Assert.Equal(hash.ToUpperInvariant(), hash);
            Assert.NotEqual(hash, Hash.ComputeSHA256("salt", "pass"));
        }

        [Fact]
        public void RC4DecryptsWhatItEncrypted()
        {
            // Decryption uses a second engine built from the same key, so the round trip does not
            // rely on the state of one instance.
            byte[] cipher = new RC4Engine("key").EncryptAsUtf8("secret text");
            Assert.NotEqual("secret text", Encoding.UTF8.GetString(cipher));
            Assert.Equal("secret text", Encoding.UTF8.GetString(new RC4Engine("key").DecryptFromUtf8(cipher)));
        }

        [Fact]
        public void InflaterOutputStreamWritesTheGzipContentUnpacked()
        {
            // 5000 repeated characters pack into few bytes, and the trailing "end" checks that the
            // last bytes survive.
            byte[] text = Encoding.UTF8.GetBytes(new string('a', 5000) + "end");
            MemoryStream packed = new MemoryStream();
            // leaveOpen true keeps packed usable after this block. Disposing the GZipStream writes
            // its final block and trailer before packed is read.
            using (GZipStream gzip = new GZipStream(packed, CompressionMode.Compress, true))
                gzip.Write(text, 0, text.Length);

            MemoryStream output = new MemoryStream();
            using (InflaterOutputStream inflater = new InflaterOutputStream(output, true))
                inflater.Write(packed.ToArray(), 0, (int)packed.Length);
            Assert.Equal(text, output.ToArray());

            // Written in pieces, the second shorter than the first.
            int half = (int)packed.Length / 2;
            output = new MemoryStream();
            using (InflaterOutputStream inflater = new InflaterOutputStream(output, true))
            {
                inflater.Write(packed.ToArray(), 0, half);
                inflater.Write(packed.ToArray(), half, 4);
                inflater.Write(packed.ToArray(), half + 4, (int)packed.Length - half - 4);
            }
            Assert.Equal(text, output.ToArray());
        }

        [Fact]
        public void TemplateNameFallsBackToVariantFamilyThenEnglish()
        {
            string product = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (string dir in new[] { "zh-HK/Mail", "de-DE/Mail", "Mail" })
                System.IO.Directory.CreateDirectory(Path.Combine(product, "Templates", dir));

            // The leading "base" segment is replaced by the product's Templates folder. zh-CHT
            // resolves to the zh-HK folder, de-AT to the other German folder de-DE, and fr-FR to
            // the neutral folder. A name with no folder anywhere throws.
            Assert.Equal(Path.Combine(product, "Templates", "zh-HK", "Mail"), TemplateNameResolver.ResolveTemplateName("base/zh-CHT/Mail", product, "base"));
            Assert.Equal(Path.Combine(product, "Templates", "de-DE", "Mail"), TemplateNameResolver.ResolveTemplateName("base/de-AT/Mail", product, "base"));
            Assert.Equal(Path.Combine(product, "Templates", "Mail"), TemplateNameResolver.ResolveTemplateName("base/fr-FR/Mail", product, "base"));
            Assert.Throws<TemplateResolverException>(() => TemplateNameResolver.ResolveTemplateName("base/fr-FR/None", product, "base"));
        }

        [Fact]
        public void TemplateValuesReplaceUpperCaseKeysAndApplyXslt()
        {
            // The key "user" replaces the upper-case word USER, while NAME has no key and is left
            // as it is.
            Assert.Equal("Hi Ann, NAME", TemplateValuesResolver.ResolveTemplateValues("Hi USER, NAME", new Dictionary<string, string> { { "user", "Ann" } }));

            XmlDocument data = new XmlDocument();
            data.LoadXml("<u><n>Ann</n></u>");
            string xslt = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='text'/><xsl:template match='/'>Hi <xsl:value-of select='u/n'/></xsl:template></xsl:stylesheet>";
            // The XML overload applies the stylesheet to the document and returns its text output.
            Assert.Equal("Hi Ann", TemplateValuesResolver.ResolveTemplateValues(data, xslt));
        }

        public class Saved
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void SerializerLoadsWhatItSaved()
        {
            string path = Path.GetTempFileName();
            Assert.True(Serializer.SaveFile(path, new Saved { Name = "n", Count = 3 }));
            Saved loaded = Serializer.LoadFile<Saved>(path);
            Assert.Equal("n", loaded.Name);
            Assert.Equal(3, loaded.Count);
            // A missing file yields null rather than an exception.
            Assert.Null(Serializer.LoadFile<Saved>(path + ".missing"));
        }
    }
}
