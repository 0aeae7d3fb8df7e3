using System.IO;
using System.Reflection;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    public class XslTests
    {
        static void RunXsl(params string[] args)
        {
            Assembly.Load("Xsl").EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void TransformsWithParamsAndSkipsMissingInput()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var input = Path.Combine(dir, "in.xml");
            var style = Path.Combine(dir, "style.xsl");
            var output = Path.Combine(dir, "out.xml");
            File.WriteAllText(input, "<a><b>text</b></a>");
            File.WriteAllText(style, "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:param name='p'/><xsl:template match='/'><r p='{$p}'><xsl:value-of select='a/b'/></r></xsl:template></xsl:stylesheet>");

            RunXsl(input, style, output, "p=value");
            Assert.Contains("<r p=\"value\">text</r>", File.ReadAllText(output));

            File.WriteAllText(output, "unchanged");
            RunXsl(Path.Combine(dir, "missing.xml"), style, output, "p=value");
            Assert.Equal("unchanged", File.ReadAllText(output));
        }
    }
}
