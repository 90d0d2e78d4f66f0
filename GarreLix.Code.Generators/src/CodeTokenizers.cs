using System;



namespace GarreLix.Code.Generators
{
	/// <summary>
	/// Inherited is false, so a derived class or overriding method does not pick up the token from
	/// its base.
	/// </summary>
	[AttributeUsage(
		AttributeTargets.Class
		| AttributeTargets.Interface
		| AttributeTargets.Method, 
		Inherited= false )]

	public class LexicTokenAttribute : System.Attribute
	{
		string	_id		= "";		// identifier
		/// <summary>
		/// DisplayName and Structure start as null, while the other strings start empty; consumers
		/// must handle both.
		/// </summary>
		string	_disp	=null;		// caption
		string	_remarks="";		// explantional remarks
		string	_remarksUrl="";		// external URL containing more documentation
		string	_struct	=null;		// groups it belongs to
		string	_text	="";		// when PATTERN is marked as static
		/// <summary>
		/// True by default, so global attributes take part in identification unless a token turns
		/// this off.
		/// </summary>
		bool	_commonattrib =true;// allows global attributes to be inherted in context
	
		/// <summary/>
		public LexicTokenAttribute()
		{
			
		}
		
		/// <summary/>
		public LexicTokenAttribute(string ID)
		{
			// The single-argument form leaves DisplayName and Structure null.
			TokenID= ID;
		}
		
		/// <summary/>
		public LexicTokenAttribute(string ID, string DispName)
		{
			TokenID	= ID;
			DisplayName= DispName;
		}
		
		/// <summary/>
		public LexicTokenAttribute(string ID, string DispName, string Struct)
		{
			TokenID	= ID;
			DisplayName= DispName;
			Structure= Struct;
		}

		/// <summary>
		/// Any number of commands may be controlled with the help of <see cref="TokenID"/> field.
		/// When identifying tokens it copies the value of the provider to this attribute
		/// in order to identify this command.
		/// </summary>

		public string TokenID
		{
			get{
				return _id;
			}
			set{
				_id = value;
			}
		}

		/// <summary>
		/// The caption may provide additional information.
		/// </summary>

		public string DisplayName
		{
			get{
				return _disp;
			}
			set{
				_disp = value;
			}
		}

		/// <summary>
		/// Determines the group of commands or structure it belongs to.
		/// </summary>

		public string Structure
		{
			get{
				return _struct;
			}
			set{
				_struct = value;
			}
		}
	
		/// <summary>
		/// Provides information to be exported in documentation.
		/// </summary>

		public string Remarks
		{
			get{
				return _remarks;
			}
			set{
				_remarks = value;
			}
		}

		/// <summary>
		/// May link to other docs outside this document.
		/// </summary>

		public string RemarksUrl
		{
			get{
				return _remarksUrl;
			}
			set{
				_remarksUrl = value;
			}
		}

		/// <summary>
		/// If set the value represents the expression that create the token of this class or method or property.
		/// </summary>

		public string Text
		{
			get{
				return _text;
			}
			set{
				_text = value;
			}
		}

		/// <summary>
		/// Determines whether global / common attributes are included in the identification process.
		/// </summary>

		public bool AcceptCommonAttrib
		{
			get{
				return _commonattrib;
			}
			set{
				_commonattrib = value;
			}
		}
	}

	//==================================================================
	public enum AggregateType
	{
		/// <summary>
		/// Enum values follow declaration order from zero; inserting a member shifts the numbers of
		/// those after it.
		/// </summary>
		Sequential,		// TOKEN1 TOKEN2 :
		Unique,			// aggregate
		OneOf,			// TOKEN1 | TOKEN2 :
		OneBelow,		// OneBelow
		OneOfAll,		// TOKEN1 & TOKEN2 :
		Choice = OneOf,	// alias of OneOf
	}	


	/// <summary>
	/// This attribute replaces the <see cref="LexicTokenAttribute"/>
	/// if attached to a method or property whose members are
	/// to be tokenized
	/// </summary>

	[AttributeUsage(
		AttributeTargets.Method 
		| AttributeTargets.Property, 
		Inherited= false )]

	public sealed class ContextTokenAttribute : LexicTokenAttribute
	{
		string _name;			// token name prefix
		/// <summary>
		/// Default group text used when a constructor does not supply an aggregate.
		/// </summary>
		string _aggr = "aggregate";	// aggregate always displayName prefix
		/// <summary>
		/// The field starts at Sequential; only the parameterless constructor sets it again, and
		/// the other constructors rely on this initializer.
		/// </summary>
		AggregateType _aggrType = AggregateType.Sequential;	// make variable pattern per aggregation
		/// <summary>
		/// The default "?" is a regex quantifier, making the aggregate branch optional (zero or one
		/// occurrence) unless another pattern is given.
		/// </summary>
		string _iter= "?";			// Regular expression iteration
		string _params=null;		// Class (+namespace) only; tells how to fill contextparameters
		string _attribs=null;		// attribute name(s) forcing the inclusion of this token
		/// <summary>
		/// -1 is the value left when no order is given.
		/// </summary>
		int _order=-1;				// integer, specifies the order which the tokens should appear in (to be used with sequential aggregates)

		/// <summary/>
		public ContextTokenAttribute()
		{
			// Repeats the field initializer; kept so the parameterless constructor states its
			// aggregation type explicitly.
			AggrType= AggregateType.Sequential;
		}
	
		/// <summary/>
		public ContextTokenAttribute(string name, string aggregate, string iter)
		{
			// Name is the prefix of the token ID, which is built as prefix + "::" + DisplayName.
			Name = name;
			Aggregate = aggregate;
			IterPattern = iter;
		}


		/// <summary/>
		public ContextTokenAttribute(string name, string aggregate, string iter, 
			string cparams)
		{
			Name = name;
			Aggregate = aggregate;
			IterPattern = iter;
			ContextParams = cparams;
		}

		/// <summary/>
		public ContextTokenAttribute(string name, string aggregate, string iter, 
			string cparams, string cattribs)
		{
			Name = name;
			Aggregate = aggregate;
			IterPattern = iter;
			ContextParams = cparams;
			ContextAttribs= cattribs;
		}	
		
		/// <summary>
		/// Token ID is made up by "prefix" + "::" + "DisplayName", the name is the "prefix".
		/// </summary>
		public string Name
		{
			get{
				return _name;
			}
			set{
				_name = value;
			}
		}
	
	
		/// <summary>
		/// Controls the aggregation type branch the token falls in.
		/// <see cref="Order"/>,<see cref="IterPattern"/>,
		/// <seealso cref="AggregateType"/>,<see cref="ContextParams"/>
		/// </summary>
		public string Aggregate
		{
			get{
				return _aggr;
			}
			set{
				_aggr = value;
			}
		}
		
		/// <summary>
		/// Define the validation pattern of the aggregate-branch.
		/// </summary>
		/// <example>
		/// Common idioms e.g. "?",  "+",
		/// "{m,n}" 	: "M-times" or more, "n-times" or less,
		/// "|" 		: 1st or 2nd expr,
		/// "[xyz]" 	: Range element,
		/// "[x-z]" 	: Range,
		/// "." 		: Any single char,
		/// ".*"		: 0 or more chars,
		/// "*"			: 0 or more times,
		/// "+"			: 1 or more times.
		/// </example>
		
		public string IterPattern
		{
			get{
				return _iter;
			}
			set{
				_iter= value;
			}
		}

		/// <summary>
		/// Marks how the parent aggregate is entitled.
		/// </summary>

		public AggregateType AggrType
		{
			get{
				return _aggrType;
			}
			set{
				_aggrType = value;
			}
		}


		/// <summary>
		/// Defines the relative position of a sequential token
		/// </summary>

		public int Order
		{
			get{
				return _order;
			}
			set{
				_order = value;
			}
		}


		/// <summary>
		/// Tells how to derive the constructor expressions for the context parameters.
		/// </summary>

		public string ContextParams
		{
			get{
				return _params;
			}
			set{
				_params = value;
			}
		}

		/// <summary>
		/// The attribute name(s) that force the token to be included in the stream.
		/// </summary>

		public string ContextAttribs
		{
			get{
				return _attribs;
			}
			set{
				_attribs = value;
			}
		}
	}
	
	//==================================================================

	/// <summary>
	/// Describes a type of property that is available
	/// in globals, local and (explicitly declared) contextual scopes.
	/// </summary>

	public enum ValueType
	{
		Void,			// none or cannot be determined
		String,			// plain text
		/// <summary>
		/// The "?" state is read the same as "N".
		/// </summary>
		Boolean,		// restricted to "Y" and "N" + "?" that equals to "N"
		Int32,			// default .NET 32 bit integer
		Int32Range,		// as Int32, but limited within the specified range
		Int64,			// default .NET 64 bit integer
		Int64Range,		// as Int64, but limited within the specified range
		Float,			// default .NET 32 bit float value
		FloatRange,		// as float but within the specified range
		Double,			// default .NET 64 bit float value (full precision)
		DoubleRange,	// as double but limited to the specified range
		EnumFixed,		// enum single value sequence
		Enum,			// enum grouping
		DateTime,		// well-formed Date string representation
		BooleanExpression, // expression that results in ValueType:Boolean
		PropertyRef,	// string that refers to a property ID (no spaces, no equal sign)
		IDRef,			// string that refers to an ID
		ExtendedIDRef,	// idem, but may point to a foreign script
		Inherit,		// taken over from the enclosing context
		MultiEnum,		// enum grouping, several values at once
		RunOption,		// enum grouping naming the action to run
		Normal = String,			// alias of String
		TokenTypeString = String,	// alias of String
		TokenTypeInteger = Int32,	// alias of Int32
		Reference = IDRef,			// alias of IDRef
	}


	/// <summary>
	/// Specifies the probing expression (context method)
	/// for resolving value-types -- hence producing no output
	/// </summary>

	public enum ProbeType
	{
		Null,				// not probed

		LocalFile,			// file content exists ?
		LocalFileSet,		// multiple file name containment exists ?
		LocalDirectory,		// directory exists ?

		VvpnFile,			// file content exists ?
		VvpnFileSet,		// multiple file name content exists ?
		VVpnDirectory,		// directory exists ?

		FtpFile,			// ftp-file content exists ?
		FtpFileSet,			// multiple ftp-file content exists ?
		FtpDirectory,		// ftp-directory exists ?

		DateTime,			// implementation specific --> use with DateTime valuetype

		WMI_Namespace,		// wmi/class name
		WMI_Class,			// wmi/class name

		IP,					// IP location

		Culture,			// CultureInfo technical name

		Folder = LocalDirectory,	// alias of LocalDirectory
	}



	/// <summary>
	/// Defines a token that declares information possessed by an attribute.
	/// Lexical attributes can be divided into to categories:
	///		- global (shared),
	///		- local
	/// </summary>
	
	[AttributeUsage(
		 AttributeTargets.Property 
		| AttributeTargets.Parameter, 
		Inherited= false )]

	public sealed class TokenAttributeAttribute : System.Attribute
	{
		string 	_name		= "";	// property name
		/// <summary>
		/// Starts as String, which matches the default Null probe, so the probe/type rule holds on
		/// a newly created instance.
		/// </summary>
		ValueType	_type	=ValueType.String;	// attribute data-type
		string 	_range		= "";	// Token VALUE range
		ProbeType _probe	=ProbeType.Null;	// method to use to probe..
		bool 	_output		=false;	// could be revealed by a token in script printout?
		/// <summary>
		/// This field is only stored; the constructors do not check it against DefaultVal.
		/// </summary>
		bool 	_required	=false;	// cannot be an empty string?
		bool	_readOnly	=false;	// true means that the value cannot be changed in the code
		string	_defaultval	= "";	// give it a value
		bool	_expand		=true;	// should the value be literally attribute value...
		string	_vpattern	="";	// limit match of validity regex pattern (for values of type string)
		/// <summary>
		/// A ";" delimited list of attribute names, held as a single string.
		/// </summary>
		string	_accept		=null;	// attribute names delimited by ";"
		string 	_descr		= "";	// description for attribute
		string	_refto		=null;	// this attributes may reference script-attribute 1...n (name)
		/// <summary>
		/// Holds one or more ContextTokenAttribute.Name prefixes.
		/// </summary>
		string	_localtop	=null;	// this attribute consists of a list of tokens identified by prefix
		string	_depends	=null;	// this attribute may or may not exist depending on the presence
									// of an attribute or named attribute value
		bool	_isid		=false;	// required for value-beeing-used-as-ID producer ?
		/// <summary>
		/// Holds the values needed by the EnumFixed value type; nothing here enforces that it is
		/// set.
		/// </summary>
		string	_lenum		=null;	// list
		
		/// <summary/>
		public TokenAttributeAttribute()
		{
		}

		/// <summary>
		/// Creates a new attribute with an empty default value.
		/// </summary>
		/// <param name="name">Must not contain blanks or should be enclosed in double quotes e.g. "[expression]"
		/// in order not to cause ambuigity with script scanner.</param>
		public TokenAttributeAttribute(string name)
			:
			this(name, "")
		{
		}

		/// <summary>
		/// Creates a new attribute.
		/// </summary>
		/// <param name="name">Must not contain blanks or should be enclosed in double quotes e.g. "[expression]"
		/// in order not to cause ambuigity with script scanner.</param>
		/// <param name="defaultval">Supply this value if this is not specified with script command.</param>
		public TokenAttributeAttribute(string name, string defaultval)
			:
			this(name, false, defaultval, "")
		{
		}

		/// <summary>
		/// Creates a new attribute.
		/// </summary>
		/// <param name="defaultval">Supply this value if this is not member of script command.</param>
		public TokenAttributeAttribute(string name, bool required, string defaultval)
			:
			this(name, required, defaultval, "")
		{
		}


		/// <summary>
		/// Creates a new attribute.
		/// </summary>
		/// <param name="defaultval">Supply this value if this is not specified with script command.</param>
		public TokenAttributeAttribute(string name, bool required, string defaultval, string descr)
			:
			this(name, ProbeType.Null, ValueType.String, required, defaultval, true, "", null, descr)
		{
		}

		/// <summary>
		/// Creates a new attribute.
		/// </summary>
		/// <param name="name">Must not contain blanks or should be enclosed in double quotes e.g. "[expression]"
		/// in order not to cause ambuigity with script scanner.</param>
		/// <param name="defaultval">Supply this value if this is not specified with script command.</param>
		public TokenAttributeAttribute(string name,ProbeType probe, bool required, string defaultval, string descr)
			:
			this(name, probe, ValueType.String, required, defaultval, true, "", null, descr)
		{
		}


		/// <summary>
		/// Creates a new attribute.
		/// </summary>
		/// <param name="name">Must not contain blanks or should be enclosed in double quotes e.g. "[expression]"
		/// in order not to cause ambuigity with script scanner.</param>
		/// <param name="defaultval">Supply this value if this is not specified with script command.</param>
		public TokenAttributeAttribute(string name,ProbeType probe, ValueType vtype, bool required, string defaultval,
			bool expand, string vpattern, string accept_attribs, string descr)
		{
			// The test has an empty body, so an optional attribute with a blank default passes
			// through unchanged; defaultval must not be null here, since Trim is called on it.
			if( !required && defaultval.Trim()==string.Empty)
			{
			}

			// Name is set first, so an empty name fails before any other field is assigned.
			Name= name;
			// Probe is assigned before vType, so a non-Null probe combined with a non-String vtype
			// throws from the vType setter.
			Probe= probe;
			vType= vtype;
			Required= required;
			DefaultVal= defaultval;
			Expand= expand;
			ValPattern= vpattern;
			AcceptAttribs= accept_attribs;
			Description= descr;
		}

		/// <summary>
		/// Use this form for range value types; the range string is stored without any parsing.
		/// </summary>
		public TokenAttributeAttribute(string name, ValueType vtype,string range, bool required, string defaultval,
			bool expand, string vpattern, string accept_attribs, string descr)
		{
			// Same empty check as the probing constructor; it only fails when defaultval is null.
			if( !required && defaultval.Trim()==string.Empty)
			{
			}

			// The check goes by enum name, so only members whose name ends in "Range" pass, e.g.
			// Int32Range passes and Int32 throws; renaming a member changes what this constructor
			// accepts.
			if( !vtype.ToString().EndsWith("Range") )
				throw new Exception("The value type must be one of the range types");

			Name= name;
			// This constructor never takes a probe; it sets Null explicitly so the following vType
			// assignment cannot fail on the probe rule.
			Probe= ProbeType.Null;
			Range= range;
			vType= vtype;
			Required= required;
			DefaultVal= defaultval;
			Expand= expand;
			ValPattern= vpattern;
			AcceptAttribs= accept_attribs;
			Description= descr;
		}

		/// <summary>
		/// Sets the name of this attribute.
		/// </summary>
		/// <exception cref="Exception">if name is empty.</exception>
		public string Name
		{
			get{
				return _name;
			}

			set{
				// A null value throws NullReferenceException from Trim rather than the message
				// below; a blank or whitespace-only name throws the explicit exception.
				if( value.Trim()== string.Empty)
					throw new Exception("The name of an attribute can not be empty");
				_name = value;
			}
		}


		/// <summary>
		/// Determines how the value of this attribute should be
		/// interpreted.
		/// This value can not be changed if probe type is set.
		/// <see cref="Probe"/>
		/// <seealso cref="ValPattern"/>
		/// </summary>
		/// <exception cref="Exception">in case a non default value is assigned while
		/// probe type is not set to <see cref="ProbeType.Null"/></exception>
		
		public ValueType vType
		{
			get{
				return _type;
			}
			set{
				// Probe and vType guard each other: once a probe is set, only ValueType.String is
				// accepted, and a non-String type blocks setting a probe later.
				if( _probe!=ProbeType.Null && value!=ValueType.String )
					throw new Exception("The result of an probe is always represented as string.");
				_type = value;
			}
		}


		/// <summary>
		/// Specifies the value range of a range value type.
		/// </summary>

		public string Range
		{
			get{
				return _range;
			}

			set{
				_range = value;
			}
		}

		/// <summary>
		/// Determines whether the String result value is to be
		/// derived from running a probe expression.
		/// The probe expression may yield result of differing type.
		/// In this case the application might perform type
		/// conversion on the string result.
		/// </summary>

		public ProbeType Probe
		{
			get{
				return _probe;
			}
			set{
				// Mirror of the check in vType; whichever of the two is set second raises the
				// exception when the pair is inconsistent.
				if( value!=ProbeType.Null && _type!=ValueType.String )
					throw new Exception("The result of an probe is always represented as string.");
				
				_probe = value;
			}
		}


		/// <summary>
		/// Specifies whether this attribute is mono direction or bi direction i.e. it
		/// inor outputs a value.
		/// </summary>

		public bool Output
		{
			get{
				return _output;
			}
			set{
				_output = value;
			}
		}


		/// <summary>
		/// Determines whether the value of this attribute
		/// must be explictly set in script code.
		/// </summary>

		public bool Required
		{
			get{
				return _required;
			}
			set{
				_required = value;
			}
		}


		/// <summary>
		/// The value used when none is specified with the script command.
		/// </summary>

		public string DefaultVal
		{
			get{
				return _defaultval;
			}
			set{
				_defaultval = value;
			}
		}
	
	
		/// <summary>
		/// Determines whether the value of this attribute
		/// should be expanded or a literal value should be presented.
		/// </summary>

		public bool Expand
		{
			get{
				return _expand;
			}
			set{
				_expand = value;
			}
		}


		/// <summary>
		/// Specifies the regular expression pattern an attribute of type string
		/// must match.
		/// </summary>

		public string ValPattern
		{
			get{
				return _vpattern;
			}
			set{
				_vpattern = value;
			}
		}


		/// <summary>
		/// This property allows for exclusive qualification i.e.
		/// it announces which attributes are acceptable in a given tokenizing context.
		/// </summary>

		public string AcceptAttribs
		{
			get{
				return _accept;
			}
			set{
				_accept = value;
			}
		}


		/// <summary>
		/// Describes this token.
		/// </summary>

		public string Description
		{
			get{
				return _descr;
			}
			set{
				_descr = value;
			}
		}

		/// <summary>
		/// Declares that the value of this attribute may be either a static
		/// value or a reference pointer to a specified named existing value.
		/// </summary>

		public string RefTo
		{
			get{
				return _refto;
			}
			set{
				_refto = value;
			}
		}


		/// <summary>
		/// Specifies whether this attribute shall be required or not in case the
		/// specified tokenized class attribute is or is not been set i.e. included
		/// in the script command.
		/// </summary>

		public string Depends
		{
			get{
				return _depends;
			}
			set{
				_depends = value;
			}
		}

	
		/// <summary>
		/// Told to see whether this attribute is a Tag of another attribute value
		/// and as such cannot be changed or may refer to (see above).
		/// </summary>

		public bool IsID
		{
			get{
				return _isid;
			}
			set{
				_isid = value;
			}
		}

		/// <summary>
		/// Specifies one or more <see cref="ContextTokenAttribute.Name"/> that serves
		/// as prefix with which a token may identify itself.
		/// </summary>

		public string LocalTops
		{
			get{
				return _localtop;
			}
			set{
				_localtop = value;
			}
		}
		
		/// <summary>
		/// Required with "EnumFixed" value type.
		/// </summary>

		public string EnumList
		{
			get{
				return _lenum;
			}
			set{
				_lenum = value;
			}
		}


		/// <summary>
		/// Cannot be overriden by a global prefix.
		/// </summary>

		public bool ReadOnly
		{
			get{
				return _readOnly;
			}
			set{
				_readOnly = value;
			}
		}
	}
		
	
	/// <summary>
	/// Marks a tokenized set and the context token it is attached to.
	/// </summary>

	[AttributeUsage(
		AttributeTargets.Assembly,
		Inherited= false )]

	public sealed class TokenizedAttribute : System.Attribute
	{
		/// <summary>
		/// Set only through the property; it stays null when the attribute is applied without
		/// naming a context token.
		/// </summary>
		string _attachTo;
		
		/// <summary/>
		public TokenizedAttribute()
		{
		}

		/// <summary>
		/// Specifies which Context Token incorporates this aggregate.
		/// </summary>

		public string AttachTo
		{
			get{
				return _attachTo;
			}
			set{
				_attachTo = value;
			}
		}
	}
}
