/*
 * Parses one JSON object from text into a dictionary by recursive descent over a shared index, and
 * writes flat dictionaries back as one-line JSON. Decode drives Value, which hands strings to
 * Text, recurses into nested objects, and otherwise tries the literals and then the Number
 * pattern. Arrays have no branch, so a '[' reaches the number pattern and is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Lannovio.Windows {
	/// <summary>
	/// Reads the request objects that come over the pipe and on standard input, and writes the
	/// one-line answers. Objects, strings, numbers, true, false and null are read; anything else
	/// is refused.
	/// </summary>
	public static class Json {
		/// <summary>
		/// \G anchors the match at the index passed to Match, so "01" matches only "0" and the
		/// following "1" then fails the object's comma or brace check.
		/// </summary>
		static readonly Regex Number=new Regex(@"\G-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?");
		public static Dictionary<string,object> Decode(string text) {
			var at=0;
			var result=Value(text,ref at) as Dictionary<string,object>;
			Space(text,ref at);
			// A top-level string, number or literal casts to null and is refused, as is any text
			// left after trailing whitespace.
			if(result==null||at!=text.Length)throw Invalid();
			return result;
		}
		static Exception Invalid() {return new InvalidOperationException("Invalid JSON");}
		static void Space(string text,ref int at) {while(at<text.Length&&" \t\r\n".IndexOf(text[at])>=0)at++;}
		static void Expect(string text,ref int at,char c) {Space(text,ref at);if(at>=text.Length||text[at]!=c)throw Invalid();at++;}
		static object Value(string text,ref int at) {
			Space(text,ref at);
			if(at>=text.Length)throw Invalid();
			if(text[at]=='"')return Text(text,ref at);
			if(text[at]=='{') {
				var result=new Dictionary<string,object>();at++;Space(text,ref at);
				if(at<text.Length&&text[at]=='}'){at++;return result;}
				while(true) {
					Space(text,ref at);
					if(at>=text.Length||text[at]!='"')throw Invalid();
					// A repeated name overwrites the earlier value, so the last one wins.
					var name=Text(text,ref at);Expect(text,ref at,':');result[name]=Value(text,ref at);Space(text,ref at);
					if(at<text.Length&&text[at]==','){at++;continue;}
					Expect(text,ref at,'}');return result;
				}
			}
			// Literals are matched as prefixes, so "tru}" matches no word and falls through to the
			// number pattern, which also fails.
			foreach(var word in new[]{"true","false","null"})if(string.CompareOrdinal(text,at,word,0,word.Length)==0){at+=word.Length;return word=="null"?null:(object)(word=="true");}
			var number=Number.Match(text,at);
			if(!number.Success)throw Invalid();
			at+=number.Length;
			// Whole numbers stay exact as long. Fractions and exponents become double.
			long whole;
			// "1420" stays long 1420, while "1.5", "1e3" or a whole number too large for long fail
			// here and become double.
			if(long.TryParse(number.Value,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out whole))return whole;
			return double.Parse(number.Value,NumberStyles.Float,CultureInfo.InvariantCulture);
		}
		static string Text(string text,ref int at) {
			var result=new StringBuilder();at++;
			while(true) {
				// Raw control characters are not allowed inside a JSON string.
				if(at>=text.Length||text[at]<' ')throw Invalid();
				var c=text[at++];
				if(c=='"')return result.ToString();
				if(c!='\\'){result.Append(c);continue;}
				if(at>=text.Length)throw Invalid();
				c=text[at++];
				var simple="\"\\/bfnrt".IndexOf(c);ushort code;
				if(simple>=0)result.Append("\"\\/\b\f\n\r\t"[simple]);
				else if(c=='u'&&at+4<=text.Length&&ushort.TryParse(text.Substring(at,4),NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out code)){result.Append((char)code);at+=4;}
				else throw Invalid();
			}
		}
		public static string Str(IDictionary<string,object> values,string name,string fallback) {
			object value;
			if(!values.TryGetValue(name,out value))return fallback;
			if(value is string)return (string)value;
			// Numbers come back as invariant text, so 1420 gives "1420"; booleans, null and
			// objects give the fallback.
			if(value is long||value is double)return Convert.ToString(value,CultureInfo.InvariantCulture);
			return fallback;
		}
		public static Dictionary<string,object> Obj(IDictionary<string,object> values,string name) {
			object value;
			values.TryGetValue(name,out value);
			// A missing or non-object value yields a new empty dictionary, so callers can read
			// from it without a null check.
			return value as Dictionary<string,object>??new Dictionary<string,object>();
		}
		public static string Encode(Dictionary<string,object> values) {
			var result=new StringBuilder("{");
			foreach(var item in values) {
				if(result.Length>1)result.Append(',');
				Quote(result,item.Key);result.Append(':');
				// Only bool, string, int and long are written; null or double throws.
				if(item.Value is bool)result.Append((bool)item.Value?"true":"false");
				else if(item.Value is string)Quote(result,(string)item.Value);
				else if(item.Value is int||item.Value is long)result.Append(Convert.ToString(item.Value,CultureInfo.InvariantCulture));
				else throw new InvalidOperationException("Unsupported JSON value");
			}
			return result.Append('}').ToString();
		}
		static void Quote(StringBuilder result,string text) {
			result.Append('"');
			// Control characters are escaped so that the answer stays on one line.
			foreach(var c in text){if(c=='"'||c=='\\')result.Append('\\').Append(c);else if(c<' ')result.Append("\\u").Append(((int)c).ToString("x4"));else result.Append(c);}
			result.Append('"');
		}
	}
}
