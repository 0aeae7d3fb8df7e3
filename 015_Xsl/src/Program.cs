/*
 * Applies the stylesheet named by the second argument to the XML file named by the first and
 * writes the result to the third, passing later name=value arguments as stylesheet parameters; a
 * missing input file does nothing.
 */
using System;
using System.IO;
using System.Xml.Xsl;

namespace Xsl
{
	class Program
	{
		static void Main (string[] args)
		{
			if (File.Exists (args [0])) {
				var temp_file = Path.GetTempFileName ();
				try {
					var settings = new XsltSettings (enableDocumentFunction: true, enableScript: true);
					var arguments = new XsltArgumentList ();
					for (int i = 3; i < args.Length; i++) {
						var arg = args [i];
						// The value keeps any later equals signs; a name alone passes an empty value.
						string[] split = arg.Split (new[] { '=' }, 2);
						// Parameters go in the empty namespace.
						arguments.AddParam (split [0], string.Empty, split.Length > 1 ? split [1] : string.Empty);
					}
					var transform = new XslCompiledTransform ();
					transform.Load (args [1], settings, null);
					using (var fs = File.OpenWrite (temp_file)) {
						transform.Transform (args [0], arguments, fs);
					}
					// The destination is replaced only after the transform finishes.
					File.Copy (temp_file, args [2], overwrite: true);
				} finally {
					File.Delete (temp_file);
				}
			}
		}
	}
}
