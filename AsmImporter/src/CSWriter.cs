/*
 * Builds C# declaration text from reflection metadata in its own StringWriter buffer, indenting
 * each written line by one tab per level. WriteClass is the entry point: it opens a namespace
 * block when needed and writes the type header with base type, interfaces and generic constraints.
 * It then passes each declared member to a matching Write...Decl method and recurses into nested
 * types before closing its blocks. OpenBlock and CloseBlock share the indentLevel counter and must
 * be called in pairs. Method and constructor bodies are written empty, and type names pass through
 * SafeTypeName or SafeFullTypeName to turn reflection spellings into C#-like ones.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;

namespace AsmImporter
{
	public class CSWriter : System.IO.StringWriter
	{
		/// <summary>
		/// Moved up and down by OpenBlock and CloseBlock.
		/// </summary>
		public int nIndent
		{
			get{return indentLevel;}
			set{
				if(nIndent <0)
					throw new System.ArgumentOutOfRangeException("nIndent", nIndent, "Error: index out of range");
				indentLevel = value;
			}
		}
		private int indentLevel;
		/// <summary>
		/// A type or member whose name contains any of these characters, such as names in angle
		/// brackets, is not written at all.
		/// </summary>
		public static char[] INVALID_CS_CHARS;

		static CSWriter()
		{ 
            INVALID_CS_CHARS = "()[]{}\\|*&@!$#'\"=/-^~:;?<>,.`".ToCharArray();
		}

		public CSWriter()
		{
			indentLevel =0;
		}


		/// <summary>
		/// Only the WriteLine(string) overload adds tabs, and only at the start of the given text.
		/// </summary>
		public override void WriteLine(string text)
		{

			for(int i=0; i<indentLevel;i++)
			{
				text = "\t" + text;
			}

			base.WriteLine(text);
		}

		public void OpenBlock()
		{
			WriteLine("{");
			// The indent grows after the brace, so the brace stays at the outer level and the
			// block content sits one level deeper.
			nIndent++;

		}

		public void CloseBlock()
		{
			// The indent shrinks before the brace, so the closing brace lines up with its opening
			// one.
			nIndent--;
			WriteLine("}");
		}

		/// <summary>
		/// Returns false and writes nothing for null or for a name with invalid characters;
		/// otherwise it writes the whole type, including its nested types, and returns true.
		/// </summary>
		public bool WriteClass(Type type)
		{

			if(type == null)
				return false;

			string name = type.Name;

			// Generic names carry a backtick and arity, so List`1 becomes List here;
			// TypeGenericString appends <T> afterwards.
			if(name.IndexOf('`') > 0)
			{
				name = name.Remove(name.IndexOf('`'));
			}

			// Don't write this if name contains invalid chars!
			if(name.IndexOfAny(CSWriter.INVALID_CS_CHARS)>=0)
				return false;


			bool nested = type.IsNestedPublic ||
				type.IsNestedPrivate ||
				type.IsNestedAssembly ||
				type.IsNestedFamily ||
				type.IsNestedFamORAssem ||
				type.IsNestedFamANDAssem;


			string space = type.Namespace;
			// Nested types are written inside their declaring type's block, so only top-level
			// types get a namespace block. Each top-level type gets its own block, so two types in
			// one namespace produce two separate namespace blocks.
			if(!nested && space != string.Empty && type.Namespace != null)
			{
				if(!(space.StartsWith("<") && space.EndsWith(">")))
				{
				//don't want "public class <PrivateImplementationDetails> {...
					WriteLine("namespace " + space);
					OpenBlock();
				}
			}

			string decl = GetVisibility(type);

			// Enum is tested before IsValueType because enums are also value types.
			if(type.IsEnum)
			{
				decl+="enum ";
			}
			else if(type.IsValueType)
			{
				decl+="struct ";
			}
			else if(type.IsInterface)
			{
				decl+="interface ";
			}
			else
			{
				// A static class is both abstract and sealed in metadata, so it is written as
				// sealed.
				if(type.IsSealed)
					decl+="sealed ";
				else if(type.IsAbstract)
					decl+="abstract ";

				decl+="class ";
			}

			decl+=name;

			decl+=TypeGenericString(type);

			Type[] interfaces = GetDeclaredInterfaces(type);

			bool firstTime;
			// Value types skip the base clause because their base is ValueType or Enum; an
			// interface has a null BaseType, so it lists interfaces only.
			if(!type.IsEnum)
			{
				firstTime = true;
				//enum declarations don't have the colon
				if(!type.IsValueType && type.BaseType != null && type.BaseType.Name != string.Empty)
				{
					// A plain class deriving from Object gets ": Object", because SafeFullTypeName
					// uses the short name.
					decl+=": " + SafeFullTypeName(type.BaseType);
					firstTime = false;
				}
				else if(interfaces.Length > 0)
				{
					// With no base clause the colon goes here, and firstTime keeps the first
					// interface from getting a leading comma.
					decl+=": ";
				}

				foreach(Type t in interfaces)
				{
					if(firstTime)
					{
						decl+=SafeFullTypeName(t);
					}
					else
					{
						decl+=", " + SafeFullTypeName(t);
					}
					firstTime = false;
				}
			}
			
			// Constraints follow the base list, as C# requires for where clauses.
			if(type.IsGenericTypeDefinition)
			{
				decl+=GenericConstraint(type.GetGenericArguments());
			}
			WriteLine(decl);

			OpenBlock();

			// DeclaredOnly with both visibilities and both instance and static returns every
			// member declared on this type itself.
			BindingFlags flags = BindingFlags.DeclaredOnly|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
			
			ArrayList members = new ArrayList(type.GetMembers(flags));

			// To filter out property accessors
			ArrayList restMembers = (ArrayList)members.Clone();
			// Property accessor methods would otherwise also be written as plain get_/set_
			// methods. Both the nonpublic-inclusive and public-only lookups are removed;
			// ArrayList.Remove does nothing when the item is absent. Removal happens on the clone
			// because the loop enumerates members.
			foreach(MemberInfo m in members)
			{
				if(m.MemberType == MemberTypes.Property)
				{
					PropertyInfo propertyInfo = (PropertyInfo)m;
					restMembers.Remove(propertyInfo.GetSetMethod(true));
					restMembers.Remove(propertyInfo.GetSetMethod(false));
					restMembers.Remove(propertyInfo.GetGetMethod(true));
					restMembers.Remove(propertyInfo.GetGetMethod(false));
				}
			}

			foreach(MemberInfo m in restMembers)
			{
				if(m.DeclaringType == type)
				{
					switch(m.MemberType)
					{
						case MemberTypes.Constructor:
							WriteConstructorDecl((ConstructorInfo)m,type);
							break;
						case MemberTypes.Field:
							// An enum also has an instance value field, which WriteEnumFieldDecl
							// drops because it is not a static literal.
							if(type.IsEnum)
							{
								WriteEnumFieldDecl((FieldInfo)m);
							}
							else
							{
								WriteFieldDecl((FieldInfo)m);
							}
							break;
						case MemberTypes.Method:
							WriteMethodDecl((MethodInfo)m);
							break;
						case MemberTypes.Property:
							WritePropertyDecl((PropertyInfo)m);
							break;
						case MemberTypes.Event:
							WriteEventDecl((EventInfo)m);
							break;
						default:
							break;
					}
				}
			}

			Type[] nested_types;

			//write public nested types
			nested_types = type.GetNestedTypes(BindingFlags.Public|BindingFlags.Static);
			foreach(Type t in nested_types)
			{
				if(t.IsClass || t.IsInterface || t.IsEnum || t.IsValueType)
					WriteClass(t);
			}

			//write private nested types
			nested_types = type.GetNestedTypes(BindingFlags.NonPublic|BindingFlags.Static);
			foreach(Type t in nested_types)
			{
				if(t.IsClass || t.IsInterface || t.IsEnum || t.IsValueType)
					WriteClass(t);
			}

			// Closes the type block opened after the header.
			CloseBlock();

			if(!nested && space != string.Empty && type.Namespace != null)
			{
				if(!(space.StartsWith("<") && space.EndsWith(">")))
				//don't want "}" if public class <PrivateImplementationDetails>
				{
					// This condition must stay identical to the one that opened the namespace
					// block, or the braces would not balance.
					CloseBlock();
				}
			}

			return true;
		}

		public void WriteFieldDecl(FieldInfo fi)
		{
			if(fi.Name.IndexOfAny(CSWriter.INVALID_CS_CHARS)>=0)
				return;

			// Only static is carried over from the field's modifiers.
			string s = fi.IsStatic?"static ":string.Empty;

			this.WriteLine(GetVisibility(fi) + s + SafeTypeName(fi.FieldType) + " " + fi.Name + ";");
		}

		public void WriteEnumFieldDecl(FieldInfo fi)
		{
			if(fi.Name.IndexOfAny(CSWriter.INVALID_CS_CHARS)>=0)
				return;

			// Enum members are static literal fields, written as "Name, ".
			if(!fi.IsSpecialName && fi.IsLiteral && fi.IsStatic)
				WriteLine(fi.Name + ", ");
		}

		public void WriteMethodDecl(MethodInfo mi)
		{
			if(mi.Name.IndexOfAny(CSWriter.INVALID_CS_CHARS)>=0)
				return;

			string decl = "";
			// Modifiers are joined in the order visibility, static, sealed, virtual, abstract. An
			// abstract method is also virtual in metadata, so it gets only "abstract".
			string abs =mi.IsAbstract?"abstract ":string.Empty;
			string stat = mi.IsStatic?"static ":string.Empty;
			string final = mi.IsFinal?"sealed ":string.Empty;
			string virt = (mi.IsVirtual && !mi.IsAbstract)?"virtual ":string.Empty;

			decl = GetVisibility(mi) + stat + final + virt + abs;

			decl = decl + SafeTypeName(mi.ReturnType) + " " + mi.Name;
			// Generic type parameters print through their own ToString, so Foo with parameter T
			// becomes Foo<T>.
			decl+=MethodGenericString(mi);

			decl =  decl + "(" + WriteParameters(mi.GetParameters()) + ")";
			if(mi.IsGenericMethodDefinition)
			{
				decl+=GenericConstraint(mi.GetGenericArguments());
			}
			WriteLine(decl);
			OpenBlock();
			CloseBlock();
		}

		public void WritePropertyDecl(PropertyInfo pi)
		{
			string decl;
			try
			{
				// If building this header throws, the property is skipped entirely.
				decl = GetVisibility(pi) + SafeFullTypeName(pi.PropertyType) + " " + pi.Name;
			}
			catch(Exception)
			{
				return;
			}
			WriteLine(decl);
			OpenBlock();
			
			// Accessors are written auto-property style, one line each, only where they exist.
			if(pi.CanRead)
				WriteLine("get;");

			if(pi.CanWrite)
				WriteLine("set;");
			
			CloseBlock();
		}

		public void WriteEventDecl(EventInfo ei)
		{
			string decl = GetVisibility(ei) + "event " + SafeFullTypeName(ei.EventHandlerType) + " " + ei.Name;
            
			WriteLine(decl);
			OpenBlock();
			// Each accessor that exists is written with an empty body.
			if(ei.GetAddMethod() != null)
				WriteLine("add{}");
			if(ei.GetRemoveMethod() != null)
				WriteLine("remove{}");
			if(ei.GetRaiseMethod() != null)
				WriteLine("raise{}");
			CloseBlock();
		}

		public void WriteConstructorDecl(ConstructorInfo ci, Type type)
		{
			string name;
			// .ctor and .cctor are the metadata names of instance and static constructors. Both
			// are replaced by the type name, so a List`1 constructor is written as List<T>.
			if(ci.Name == ".ctor" || ci.Name == ".cctor")
			{
				name = SafeTypeName(type);
			}
			else
			{
				if(ci.Name.IndexOfAny(CSWriter.INVALID_CS_CHARS) >= 0)
					return;
				name = ci.Name;
			}

			string decl;
			// A static constructor takes "static" in place of an access modifier.
			decl = (ci.IsStatic?"static ":GetVisibility(ci)) + name + "(" + WriteParameters(ci.GetParameters())+")" ;

			WriteLine(decl);
			OpenBlock();
			CloseBlock();
		}

		private string WriteParameters(ParameterInfo[] paramList)
		{
			string s = "";
			string delimiter="";
			string paramType;
			string paramName;
			
			foreach(ParameterInfo pi in paramList)
			{
				paramType = SafeTypeName(pi.ParameterType);
				paramName = pi.Name;
				// The element type is already unwrapped by SafeTypeName, so Int32& comes out as
				// "ref Int32".
				if(pi.ParameterType.IsByRef)
				{
					paramType = "ref " + paramType;
				}
				s = s + delimiter + paramType + " " + paramName;
				delimiter = ", ";
			}
			return s;
		}

		private static string SafeTypeName(string type)
		{
			// Reflection joins nested type names with +, so Outer+Inner becomes Outer.Inner.
			type = type.Replace("+", ".");
			if(type.IndexOf("inline_array") >= 0)
				type = type.Replace("\\", "");

			// The longer "unsigned ..." forms are replaced before the bare "unsigned" rule so that
			// they are not rewritten to "uint short" and similar.
			type = type.Replace("unsigned short","ushort");
			type = type.Replace("unsigned int","uint");
			type = type.Replace("unsigned long","ulong");
			type = type.Replace("unsigned","uint");
			return type;
		}

		private static string SafeTypeName(Type type)
		{
			// Uses the short Name with no namespace; array and by-ref types are rebuilt from their
			// element type.
			string name = SafeTypeName(type.Name);
			if(type.IsArray || type.IsByRef)
			{
				name = SafeTypeName(type.GetElementType());
				// Int32[,] becomes "Int32" plus "[,]"; jagged arrays recurse through each element
				// type.
				name+= ArrayRank(type);
				return name;
			}
			if(type.IsGenericType)
			{
				int index = name.IndexOf('`');
				if(index > 0)
				{
					name = name.Remove(index);
				}
				name+=TypeGenericString(type);
			}
			return name;
		}

		private static string SafeFullTypeName(Type type)
		{

			string name;
			// Array and by-ref types are rebuilt from their element type; otherwise FullName is
			// used only for namespaces wrapped in angle brackets and the short Name for everything
			// else.
			if(type.IsArray || type.IsByRef)
			{
				name = SafeFullTypeName(type.GetElementType());
				name+= ArrayRank(type);
				return name;
			}

			if(type.FullName != null && type.Namespace != null &&
			   type.Namespace.StartsWith("<") && type.Namespace.EndsWith(">"))
			{
				//weird case
				name = SafeTypeName(type.FullName);
			}
			else
			{
				name = SafeTypeName(type.Name);
			}

			if(type.IsGenericType)
			{
				int index = name.IndexOf('`');
				if(index > 0)
				{
					name = name.Remove(index);
				}
				name+=TypeGenericString(type);
			}

			return name;
		}

		/// <summary>
		/// For a definition the arguments are parameters such as T; for a constructed type they are
		/// real types, so Dictionary`2 of String and Int32 gives &lt;String, Int32&gt;.
		/// </summary>
		private static string TypeGenericString(Type type)
		{
			if(!type.IsGenericType)
				return "";

			string s = "";
			Type[] typeArguments = type.GetGenericArguments();
			foreach(Type param in typeArguments)
			{
				if(s != string.Empty)
				{
					s+=", ";
				}
				s+=SafeTypeName(param);
			}
			return "<" + s +">";
		}

		private static string MethodGenericString(MethodInfo mi)
		{
			if(!mi.IsGenericMethod)
				return "";

			string s="";
			Type[] typeArguments = mi.GetGenericArguments();
			foreach(Type param in typeArguments)
			{
				if(s != string.Empty)
				{
					s+=", ";
				}
				s+=param;
			}
			return "<" + s +">";
		}

		private static string GenericConstraint(Type[] typeArguments)
		{
			string eachParam = "";
			string s="";
			foreach(Type param in typeArguments)
			{
				eachParam = "";
				GenericParameterAttributes attributes = param.GenericParameterAttributes;
				// Each constraint is added with a leading comma, and the first comma is trimmed
				// later, so class plus new() gives " where T: class,new()". A parameter without
				// constraints adds nothing.
				if((attributes&GenericParameterAttributes.ReferenceTypeConstraint) != 0)
				{
					eachParam+=",class";
				}
				if((attributes&GenericParameterAttributes.NotNullableValueTypeConstraint) != 0)
				{
					eachParam+=",struct";
				}
				Type[] constraints = param.GetGenericParameterConstraints();
				foreach(Type constraint in constraints)
				{
					eachParam+=","+ SafeTypeName(constraint);
				}
				if((attributes&GenericParameterAttributes.DefaultConstructorConstraint) != 0)
				{
					eachParam+=",new()";
				}

				//Trim off the first comma
				eachParam=eachParam.TrimStart(',');
				//if any constraints found, add to resultant string
				if(eachParam != "")
				{
					s+=" where " + param + ": " + eachParam;
				}

			}
			return s;
		}

		private static string ArrayRank(Type type)
		{	
			if(type.IsArray)
			{
				string brackets;
				// The comma count is rank minus one: rank 1 gives [] and rank 3 gives [,,]. A
				// by-ref type gets no brackets.
				int rank = type.GetArrayRank()-1;
				brackets = "[";
				for(int i=0; i<rank; i++)
				{
					brackets+=",";
				}
				brackets+="]";
				return brackets;
			}
			return "";
		}

		private Type[] GetDeclaredInterfaces(Type type)
		{
			// GetInterfaces returns every inherited interface as well. Anything implied by another
			// listed interface or by the base type is removed, leaving the directly stated ones;
			// for a class implementing IList, ICollection and IEnumerable drop out.
			ArrayList all_interfaces = new ArrayList(type.GetInterfaces());
			ArrayList declared_interfaces = (ArrayList)all_interfaces.Clone();
	
			// The base type is only scanned for its interfaces and never ends up in the result.
			if(type.BaseType != null)
				all_interfaces.Add(type.BaseType);
		
			//all_interfaces now contains the base type and all interfaces

			foreach(Type t in all_interfaces)
			{
				foreach(Type i in t.GetInterfaces())
				{
					declared_interfaces.Remove(i);	
				}
			}

			Type[] types = new Type[declared_interfaces.Count];
			for(int i=0; i<declared_interfaces.Count;i++)
			{
			types[i] = (Type)declared_interfaces[i];
			}

			return types;
		}

		private static string GetVisibility(MethodInfo i)
		{
			// Checks run from public to more restricted access; a member matching none of them is
			// written as private.
			if(i.IsPublic)
				return "public ";
			if(i.IsFamily)
				return "protected ";
			if(i.IsAssembly)
				return "internal ";
			if(i.IsFamilyOrAssembly)
				return "protected internal ";
			if(i.IsFamilyAndAssembly)
				return "protected internal ";

			//ie private
			return "private ";
		}

		private static string GetVisibility(FieldInfo i)
		{
			if(i.IsPublic)
				return "public ";
			if(i.IsFamily)
				return "protected ";
			if(i.IsAssembly)
				return "internal ";
			if(i.IsFamilyOrAssembly)
				return "protected internal ";
			if(i.IsFamilyAndAssembly)
				return "protected internal ";

			//ie private
			return "private ";
		}

		private static string GetVisibility(ConstructorInfo i)
		{
			if(i.IsPublic)
				return "public ";
			if(i.IsFamily)
				return "protected ";
			if(i.IsAssembly)
				return "internal ";
			if(i.IsFamilyOrAssembly)
				return "protected internal ";
			if(i.IsFamilyAndAssembly)
				return "protected internal ";

			//ie private
			return "private ";
		}

		private static string GetVisibility(Type i)
		{
			// Top-level types only pass IsPublic, while nested types are matched through the
			// IsNested flags.
			if(i.IsPublic || i.IsNestedPublic)
				return "public ";
			if(i.IsNestedFamily)
				return "protected ";
			if(i.IsNestedAssembly)
				return "internal ";
			if(i.IsNestedFamORAssem)
				return "protected internal ";
			if(i.IsNestedFamANDAssem)
				return "protected internal ";

			//ie private
			return "private ";
		}

		private static string GetVisibility(PropertyInfo i)
		{
			//Properties don't have a visibility attribute, so get the access
			//visibility instead.  If there are no accessors, make it public
			//so it doesn't break the code.

			if(i.GetAccessors().Length >= 1)
			{
				// The first accessor returned decides the property's visibility.
				return GetVisibility(i.GetAccessors()[0]);
			}
			
			return "public ";
		}

		private static string GetVisibility(EventInfo i)
		{
			//like properties, events don't have a visibility attribute
			//Look at the visibility of associated methods instead.
			if(i.GetAddMethod() != null)
				return GetVisibility(i.GetAddMethod());
			if(i.GetRemoveMethod() != null)
				return GetVisibility(i.GetRemoveMethod());
			if(i.GetRaiseMethod() != null)
				return GetVisibility(i.GetRaiseMethod());

			return "public ";
		}
	}
}
