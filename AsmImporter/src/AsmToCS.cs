/*
 * Command-line entry point that loads an assembly by path. It either reports whether the assembly
 * loads, as PASS or FAIL, or writes a C# skeleton of its types. The constructor parses the
 * arguments: the first argument that does not start with a dash is the assembly path, the second
 * is the output path, and a third is an error. Dump hands each top-level type to the shared
 * CSWriter, which collects text in memory, and Save then copies that text out. So m_asm and
 * m_csWriter must be set before Dump and Save run.
 */
using System;
using System.IO;
using System.Reflection;

namespace AsmImporter
{
	public class AsmToCS
	{
		/// <summary>
		/// Set by DumpToCS just before Dump reads it.
		/// </summary>
		private Assembly m_asm;
		/// <summary>
		/// Created in the constructor only on the dump path; VerifyAsm does not use it.
		/// </summary>
		private CSWriter m_csWriter;

		[STAThread]
		static void Main(string[] args)
		{
			new AsmToCS(args);
		}

		public AsmToCS(string[] args)
		{
			string asmFile="", outputFile="";
			bool onlyVerify = false;
			bool error = false;

			foreach(string arg in args)
			{
				string lowerArg = arg.ToLower();
				// Only the first character decides whether an argument is an option. Options are
				// matched lower-cased, so -V works like -v, while paths are stored with their
				// original case.
				switch(lowerArg[0])
				{
					case('-'):
						if(lowerArg.Length >=2)
						{
							// Any dash option other than -v is ignored.
							switch(lowerArg[1])
							{
								case('v'):
									//Verify assembly only
									// when -v is specified!  
									onlyVerify = true;
									break;
							}
						}
						break;
					default:
    													
						// Positional arguments fill asmFile, then outputFile; with "a.dll out.cs
						// extra", the argument "extra" sets error and stops parsing.
						if(asmFile == string.Empty)
						{
							asmFile = arg;
						}
						else if(outputFile == string.Empty)
						{
							outputFile = arg;
						}
						else
						{
							//invalid arguments
							error = true;
						}
						break;
				}

				if(error)
				{
					break;
				}
			}

			if(error)
			{
				Console.Out.WriteLine("Error: Invalid number of arguments");
				return;
			}

			// -v wins over an output path, which is then parsed but unused.
			if(onlyVerify==true)
			{
				VerifyAsm(asmFile);
				return;
			}

			m_csWriter = new CSWriter();

			// Without a second positional argument, the skeleton goes to standard output.
			if(outputFile != string.Empty)
			{
				//Dump to file
				DumpToCS(asmFile,File.CreateText(outputFile));
			}
			else
			{
				//Dump to console
				DumpToCS(asmFile, Console.Out);
			}
		}

		public bool VerifyAsm(string asmFilename)
		{
			try
			{
				// Any exception while loading counts as FAIL; the loaded assembly is not kept.
				Assembly.LoadFile(asmFilename);
				Console.Out.WriteLine("PASS");
				return true;
			}
			catch
			{
				Console.Out.WriteLine("FAIL");
				return false;
			}
		}

		public bool DumpToCS(string asmFile, TextWriter outputStream)
		{
			// Checking first lets the message name the path instead of showing a loader exception.
			if(!File.Exists(asmFile))
			{
				Console.Out.WriteLine("FAIL\nError: Could not find file: " + asmFile);
				return false;
			}

			try
			{
				m_asm = Assembly.LoadFile(asmFile);
				// Dump catches its own errors, so Save still writes whatever text was produced
				// before the failure.
				this.Dump();
				this.Save(outputStream);
			}
			catch(Exception e)
			{
				Console.Out.WriteLine(e.ToString());
				return false;
			}
			return true;
		}

		private void Save(TextWriter outputStream)
		{
			outputStream.Write(m_csWriter.ToString());
			outputStream.Close();
		}


		private void Dump()
		{
			try
			{
				foreach(Type t in m_asm.GetTypes())
				{
					if(t.IsClass || t.IsInterface  || t.IsEnum || t.IsValueType)
					{
						// Nested types are skipped here because WriteClass writes them inside
						// their declaring type's block.
						if(t.IsNested)
							//write nested types later
							continue;

						m_csWriter.WriteClass(t);
					}

				}
			}
			catch(Exception e)
			{
				Console.Out.WriteLine("FAIL: Unable to convert assembly.  Error: " + e.ToString());
			}
		}

	}
}
