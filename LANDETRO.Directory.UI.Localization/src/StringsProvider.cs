/*
 * Looks up localized strings in a .resources set, either one key at a time or all at once as a
 * JavaScript object literal. BeginInit picks the assembly that holds the resources and must run
 * before either lookup, since both read m_assembly. The first lookup builds the shared
 * ResourceManager from Source, and later calls reuse it, so changing Source afterwards no longer
 * changes which resources are read. Failures are traced under the "Web Localization" category and
 * returned as an empty string.
 */
namespace LANDETRO.Directory.UI.Localization
{
	using System;
	using System.Reflection;
	using System.Resources;
	using System.ComponentModel;
	using System.Text;
	using System.Threading;
	using System.Diagnostics;
	using System.IO;


	//--------------------------------------------------------------------
	public class StringsProvider
	//--------------------------------------------------------------------
	{
		/// <summary>
		/// Placeholder prefix: while Source still equals it plus strResourceFile, the first lookup
		/// replaces Source with a name built from the assembly's file.
		/// </summary>
		private const string	strDefSource	= "[APPNAME].";
		private const string	strCat			= "Web Localization";
		/// <summary>
		/// Stays null until the first call to GetString or GetJavascriptItems, which builds it from
		/// Source and m_assembly.
		/// </summary>
		protected ResourceManager LocRM			= null;
		private string			m_source		= null;
		private Assembly		m_assembly		= null;

		string					strResourceFile	= "strings";

		// Initialization ---------------------------------------------------

		//---------------------------------------------------
		public void BeginInit()
		//---------------------------------------------------
		{
			String strAssemblyPath = "LANDETRO.Directory.UI.Resources";
			if (strAssemblyPath != null && strAssemblyPath != "")
			{
				// Calling Assembly path is specified, so try to load the Assembly
				// dynamically.
				try
				{
					// A missing assembly gives null rather than an exception, and takes the same
					// fallback.
					m_assembly = Assembly.LoadWithPartialName (strAssemblyPath) ?? Assembly.GetCallingAssembly ();
				}
				catch (Exception e)
				{
					// If it couldn't load via the path, then just load the localization
					// strings with the calling assembly.
					Trace.WriteLine ("Warning: Failed to load resource assembly: " + e.Message, strCat);
					// Falls back to the assembly calling this method, so the resources are then
					// looked for there.
					m_assembly = Assembly.GetCallingAssembly ();
				}
			}
			else
			{
				m_assembly = Assembly.GetCallingAssembly ();
			}
		}

		//---------------------------------------------------
		public void EndInit()
		//---------------------------------------------------
		{
		}

		[
			Description("Localization strings base"),
			DefaultValue (strDefSource)
		]
		//---------------------------------------------------
		public string Source
		//---------------------------------------------------
		{
			get
			{
				// An unset source reports the default, which the lookups then swap for the
				// assembly-based name.
				if (m_source == null)
				{
					// Default is to use the string strDefSource
					return strDefSource + strResourceFile;
				}
				else
				{
					return m_source;
				}
			}
			set
			{
				// Only the empty string resets to the default; a null is stored and the getter
				// then reports the default anyway.
				if (value == string.Empty)
				{
					// Default is to use the string strDefSource
					m_source = strDefSource + strResourceFile;
				}
				else
				{
					m_source = value;
				}
			}
		}

		//---------------------------------------------------
		public string GetString (string strStringID)
		//---------------------------------------------------
		{
			if (LocRM == null)
			{
				if (Source == strDefSource + strResourceFile)
				{
					// For an assembly loaded from LANDETRO.Directory.UI.Resources.dll this gives
					// the base name "LANDETRO.Directory.UI.Resources.strings".
					Source = Path.GetFileNameWithoutExtension (m_assembly.Location) + "." + strResourceFile;
				}

				LocRM = new System.Resources.ResourceManager (Source, m_assembly);
				// Lets keys match whatever their case.
				LocRM.IgnoreCase = true;
			}

			// lookup the string
			try
			{
				string str = LocRM.GetString (strStringID);
	
				// A missing key is only traced, and null reaches the caller, unlike the ""
				// returned after an exception.
				if (str == null)
				{
					Trace.WriteLine ("Warning: String not found: " + strStringID + ", Source=" + Source, strCat);
				}
	
				return str;
			}
			catch(Exception e)
			{
				Trace.WriteLine ("Error: Failed to load resource manager: " + e.Message, strCat);
				return "";
			}
		}

		//---------------------------------------------------
		public string GetJavascriptItems()
		//---------------------------------------------------
		{
			if (LocRM == null)
			{
				if (Source == strDefSource + strResourceFile)
				{
					Source = Path.GetFileNameWithoutExtension(m_assembly.Location) + "." + strResourceFile;
				}

				LocRM = new System.Resources.ResourceManager(Source, m_assembly);
				LocRM.IgnoreCase = true;
			}
			try
			{
				// Uses the current thread's culture and falls back through parent cultures when no
				// exact match exists.
				ResourceSet rsResources = LocRM.GetResourceSet(Thread.CurrentThread.CurrentCulture, true, true);
				StringBuilder sbOutput = new StringBuilder(2048);
				sbOutput.Append("var test = {\r\n");
				foreach (System.Collections.DictionaryEntry dictEntry in rsResources)
				{
					string value = dictEntry.Value as string;
					// Non-string resources such as images are left out of the script.
					if (value != null)
					{
						string key = dictEntry.Key as string;
						// Each value goes out as a quoted, escaped JavaScript string.
						sbOutput.Append(String.Format("\t{0}: {1}", key, System.Web.HttpUtility.JavaScriptStringEncode(value, true)));
						sbOutput.Append(",\r\n");
					}
				}
				sbOutput.Append("}");
				// Drops the comma after the last entry; with no entries nothing matches and the
				// output is "var test = {\r\n};\r\n".
				sbOutput.Replace(",\r\n}", "\r\n}");
				sbOutput.Append(";\r\n");
				return sbOutput.ToString();
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error: Failed to load resource manager: " + e.Message, strCat);
				return "";
			}
		}
	}
}
