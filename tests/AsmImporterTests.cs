/*
 * Feeds assemblies to the AsmToCS importer and checks the C# declarations it prints. The Fixtures
 * types supply one of each kind of type and member, and because they compile into this test
 * assembly, the fixtures path is the same file as the tests themselves. Run captures everything
 * the constructor writes to the console, and each test matches exact text, tabs and newlines
 * included.
 */
using System;
using System.IO;
using AsmImporter;
using Xunit;

namespace Fixtures
{
	public enum Color { Red, Green }
	public interface IShape { double Area(); }
	public struct Point { public int X; }
	public abstract class Shape : IShape { public abstract double Area(); }
	public sealed class Square : Shape, IDisposable
	{
		public override double Area() { return 1; }
		public void Dispose() { }
	}
	public class Box<T> where T : class, new() { }
	public class Members
	{
		public void Swap<A, B>(ref A a, B[,] b) { }
		public int Size { get; set; }
		public event EventHandler Changed { add { } remove { } }
		internal class Hidden { }
		public enum Kind { One }
		internal struct Pair { }
	}
}

namespace Tests
{
	public class AsmImporterTests
	{
		/// <summary>
		/// The importer reads its own assembly here, so its output must declare the CSWriter class.
		/// </summary>
		private static readonly string importer = typeof(AsmToCS).Assembly.Location;
		private static readonly string fixtures = typeof(Fixtures.Members).Assembly.Location;

		private static string Run(params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// Console.Out is shared by the whole process, so the original writer is put back in
			// finally even if the constructor throws; otherwise later output would keep landing in
			// this StringWriter.
			Console.SetOut(output);
			try
			{
				new AsmToCS(args);
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Fact]
		public void DumpsToTheConsole()
		{
			string output = Run(importer);
			Assert.Contains("namespace AsmImporter", output);
			Assert.Contains("public class CSWriter: StringWriter", output);
		}

		[Fact]
		public void DumpsToTheOutputFile()
		{
			string file = Path.GetTempFileName();
			// With a second argument the declarations go to that file, which the test then reads
			// back.
			Run(importer, file);
			Assert.Contains("public class CSWriter: StringWriter", File.ReadAllText(file));
			File.Delete(file);
		}

		[Fact]
		public void VerifiesThatTheAssemblyLoads()
		{
			Assert.Equal("PASS", Run("-v", importer).Trim());
		}

		[Fact]
		public void ReportsAMissingFileAndTooManyArguments()
		{
			Assert.Contains("FAIL\nError: Could not find file: /no/such.dll", Run("/no/such.dll"));
			// With three arguments the trimmed output is only the argument error.
			Assert.Equal("Error: Invalid number of arguments", Run(importer, "a", "b").Trim());
		}

		[Fact]
		public void DeclaresEachKindOfTypeAndMember()
		{
			string output = Run(fixtures);
			Assert.Contains("public enum Color\n\t{\n\t\tRed, \n\t\tGreen, \n\t}", output);
			Assert.Contains("public interface IShape\n", output);
			Assert.Contains("public struct Point\n", output);
			Assert.Contains("public abstract class Shape: Object, IShape\n", output);
			Assert.Contains("public abstract Double Area()\n", output);
			Assert.Contains("public sealed class Square: Shape, IDisposable\n", output);
			Assert.Contains("public class Box<T>: Object where T: class,new()\n", output);
			Assert.Contains("\n\t\tinternal class Hidden: Object\n", output);
			// Hidden must appear only once, nested under Members, and not again as a top-level
			// type.
			Assert.Equal(output.IndexOf("class Hidden"), output.LastIndexOf("class Hidden"));
			Assert.Contains("\n\t\tpublic enum Kind\n", output);
			Assert.Contains("\n\t\tinternal struct Pair\n", output);
			Assert.Contains("public Void Swap<A, B>(ref A a, B[,] b)\n", output);
			Assert.Contains("public Int32 Size\n\t\t{\n\t\t\tget;\n\t\t\tset;\n\t\t}", output);
			Assert.Contains("public event EventHandler Changed\n\t\t{\n\t\t\tadd{}\n\t\t\tremove{}\n\t\t}", output);
		}
	}
}
