using System;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
	/// <summary>
	/// The framework's serializer, shared: within this namespace it stands for the framework class.
	/// </summary>
	public class JavaScriptSerializer : System.Web.Script.Serialization.JavaScriptSerializer
	{
		public static readonly JavaScriptSerializer Instance = new JavaScriptSerializer();
	}

	public abstract class JavaScriptObject
	{
		protected JavaScriptObject()
		{
		}
	}

	public class JavaScriptFunctionDeclaration : JavaScriptObject
	{
		private string name;
		private string[] argumentNames;
		private string body;

		public JavaScriptFunctionDeclaration(string name, string[] argumentNames, string body)
		{
			this.name = name;
			this.argumentNames = argumentNames;
			this.body = body;
		}

		public override string ToString()
		{
			// Produces a named function declaration. The body is inserted verbatim between
			// newline-separated braces.
			return "function " + name + "(" + argumentNames.Join(", ") + ") {" + Environment.NewLine + body + Environment.NewLine + "}";
		}
	}

	/// <summary>
	/// Emitted as raw code, not as a quoted string.
	/// </summary>
	public class JavaScriptLiteral : JavaScriptObject
	{
		private string code;

		public JavaScriptLiteral(string code)
		{
			this.code = code;
		}

		public override string ToString()
		{
			return code;
		}
	}

	/// <summary>
	/// Unlike a dictionary, this keeps insertion order and allows duplicate keys.
	/// </summary>
	public class KeyValueList<TKey, TValue> : List<KeyValuePair<TKey, TValue>>
	{
		public void Add(TKey key, TValue value)
		{
			this.Add(new KeyValuePair<TKey, TValue>(key, value));
		}
	}

	public class StringKeyValueList : KeyValueList<string, string>
	{
	}
}
