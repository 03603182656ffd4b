/*
 * Builds random text, such as names, from mechanisms loaded from XML. A Generator holds named
 * top-level mechanisms and one default, and each Generate call runs one mechanism with a Random
 * and a fresh GeneratorResult whose AttributeSet the mechanisms add to as they go. StaticList
 * picks a fixed item with attributes, Randomizer strings together single characters, MarkovChain
 * chains fragments learned from sample words through FrequencyTable, MechanismSet picks one child,
 * and Prototype fills a template that calls other top-level mechanisms by name. Loading passes
 * through XmlTransformer into Generator.ReadXml, which maps each child element's tag to a
 * mechanism class found by reflection. It sets that mechanism's Generator before its ReadXml and
 * resolves DefaultMechanism only after every child is read; saving writes each mechanism as an
 * element named after its class.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
namespace Coefficient.Sapphire {
/// <summary>
/// Pairs a piece of text with the attributes that StaticList.Generate merges into the caller's set
/// when this item is picked; the default constructor starts it with an empty set.
/// </summary>
public class StaticListItem
{
	private string memberText;
	public string Text {
		get {
			return memberText;
		}
		set {
			memberText = value;
		}
	}
	private AttributeSet memberAttributes;
	public AttributeSet Attributes {
		get {
			return memberAttributes;
		}
		set {
			memberAttributes = value;
		}
	}
	public StaticListItem()
	{
		this.memberAttributes = new AttributeSet();
	}
	public StaticListItem(string text, AttributeSet attributes)
	{
		this.memberText = text;
		this.memberAttributes = attributes;
	}
}

/// <summary>
/// Base for every generation strategy. Generate receives the AttributeSet of the result being
/// built, which a mechanism may add to, plus string arguments taken from a Prototype's
/// parenthesised parameters.
/// </summary>
public abstract class Mechanism : IXmlDocumentSerializable
{
	public abstract string Generate(AttributeSet attributes, Random random, params string[] arguments);
	private bool memberIsImported;
	public bool IsImported {
		get {
			return memberIsImported;
		}
		set {
			memberIsImported = value;
		}
	}
	private string memberName;
	public string Name {
		get {
			return memberName;
		}
		set {
			memberName = value;
		}
	}
	private Generator memberGenerator;
	public Generator Generator {
		get {
			return memberGenerator;
		}
		set {
			memberGenerator = value;
		}
	}
	/// <summary>
	/// Subclasses call this first so Name is written before their own content; ReadXml mirrors it,
	/// and GetAttribute yields an empty string when Name is absent.
	/// </summary>
	public virtual void WriteXml(XmlElement element)
	{
		element.SetAttribute("Name", this.memberName);
	}
	public virtual void ReadXml(XmlElement element)
	{
		this.memberName = element.GetAttribute("Name");
	}
}

/// <summary>
/// Delegates each Generate call to one child chosen uniformly; children live only in this list, not
/// in Generator.Mechanisms, so a Prototype cannot reach them by name.
/// </summary>
public class MechanismSet : Mechanism, IMechanismContainer
{
	private List<Mechanism> memberMechanisms = new List<Mechanism>();
	public List<Mechanism> Mechanisms {
		get {
			return memberMechanisms;
		}
	}
	public override string Generate(AttributeSet attributes, Random random, params string[] arguments)
	{
		// An empty set yields an empty string instead of indexing an empty list.
		if (memberMechanisms.Count == 0)
		{
			return string.Empty;
		}
		int index;
		// The upper bound of Next is exclusive, so with three children index is 0, 1 or 2;
		// attributes and arguments pass through unchanged.
		index = random.Next(0, memberMechanisms.Count);
		return memberMechanisms[index].Generate(attributes, random, arguments);
	}
	public override void ReadXml(XmlElement element)
	{
		XmlNode child;
		Dictionary<string, Type> mechanismTypes;
		base.ReadXml(element);
		// The type table is read through Generator, so Generator must already be set when this
		// runs, as Generator.ReadXml and the loop below do before calling ReadXml on each
		// mechanism they create.
		mechanismTypes = this.Generator.MechanismTypes;
		child = element.FirstChild;
		while (child != null)
		{
			if (child.NodeType == XmlNodeType.Element)
			{
				XmlElement childElement;
				childElement = (XmlElement)child;
				// Elements whose tag is not a known mechanism class name are skipped without
				// error.
				if (mechanismTypes.ContainsKey(child.Name))
				{
					Type mechanismType;
					Mechanism mechanism;
					mechanismType = mechanismTypes[child.Name];
					mechanism = (Mechanism)Activator.CreateInstance(mechanismType);
					mechanism.IsImported = false;
					// Children share the parent's Generator so nested sets and Prototypes reach
					// the same type table and named mechanisms.
					mechanism.Generator = this.Generator;
					mechanism.ReadXml(childElement);
					memberMechanisms.Add(mechanism);
				}
			}
			child = child.NextSibling;
		}
	}
	public override void WriteXml(XmlElement element)
	{
		base.WriteXml(element);
		foreach (Mechanism mechanism in memberMechanisms)
		{
			// The tag is the class name, which is what ReadXml looks up in MechanismTypes on load.
			XmlTransformer.AddElement(element, mechanism.GetType().Name, mechanism);
		}
	}
	public void AddMechanism(Mechanism mechanism)
	{
		// The child takes this set's Generator at the moment of adding, so the set should already
		// have its Generator.
		mechanism.Generator = this.Generator;
		memberMechanisms.Add(mechanism);
	}
	public void RemoveMechanism(Mechanism mechanism)
	{
		memberMechanisms.Remove(mechanism);
	}
	/// <summary>
	/// Only Name changes; this list is not keyed by name, so unlike Generator.RenameMechanism no
	/// clash check is made.
	/// </summary>
	public void RenameMechanism(Mechanism mechanism, string newName)
	{
		mechanism.Name = newName;
	}
}

/// <summary>
/// Learns which fragment tends to follow which in sample words and builds new words by chaining
/// them; Refresh must run after Items or StepSize change, because Generate reads only the tables
/// Refresh builds.
/// </summary>
public class MarkovChain : Mechanism
{
	/// <summary>
	/// Maps each StepSize-long fragment to counts of the fragments seen after it; startData counts
	/// the fragments words begin with.
	/// </summary>
	private Dictionary<string, FrequencyTable<string>> chainData = new Dictionary<string, FrequencyTable<string>>();
	private FrequencyTable<string> startData = new FrequencyTable<string>();
	private List<string> memberItems = new List<string>();
	private int memberStepSize = 2;
	public List<string> Items {
		get {
			return memberItems;
		}
	}
	public int StepSize {
		get {
			return memberStepSize;
		}
		set {
			memberStepSize = value;
		}
	}
	public void Refresh()
	{
		chainData.Clear();
		startData.Clear();
		// startData and each new table skip rebuilding their running totals until the EndUpdate
		// calls at the end, once per table instead of once per increment.
		startData.BeginUpdate();
		int chainLength;
		chainLength = memberStepSize;
		foreach (string item in memberItems)
		{
			// Items shorter than two characters are skipped, and since the loop below needs i <
			// length − StepSize, a word no longer than StepSize adds nothing either.
			if (item.Length < 2)
			{
				continue;
			}
			string name;
			name = item.ToLower();
			int i;
			i = 0;
			// Walks the lowercased word in steps of StepSize. For "Alpha" with StepSize 2: i=0
			// gives key "al", also counted as a start, with follower "ph"; i=2 gives key "ph" with
			// follower "a", cut short by SafeSubstring; i=4 fails 4 < 3 and stops.
			while (i < name.Length - chainLength)
			{
				string key;
				key = name.Substring(i, chainLength);
				string follower;
				// The loop condition keeps i + chainLength inside the word, so the follower is
				// never empty, though it can be shorter than StepSize at the end.
				follower = Strings.SafeSubstring(name, i + chainLength, chainLength);
				if (i == 0)
				{
					startData.IncrementFrequency(key);
				}
				if (chainData.ContainsKey(key))
				{
					chainData[key].IncrementFrequency(follower);
				}
				else
				{
					FrequencyTable<string> entry;
					entry = new FrequencyTable<string>();
					// Add runs before BeginUpdate, so this first count is built at once and later
					// increments wait for the EndUpdate loop below.
					entry.Add(follower, 1);
					entry.BeginUpdate();
					chainData.Add(key, entry);
				}
				i += chainLength;
			}
		}
		foreach (KeyValuePair<string, FrequencyTable<string>> pair in chainData)
		{
			pair.Value.EndUpdate();
		}
		startData.EndUpdate();
	}
	public override string Generate(AttributeSet attributes, Random random, params string[] arguments)
	{
		int chainLength;
		chainLength = memberStepSize;
		// No items gives an empty string; items with no start fragment, for example all too short,
		// raise a GeneratorException instead.
		if (memberItems.Count == 0)
		{
			return string.Empty;
		}
		if (startData.Count == 0)
		{
			throw new GeneratorException("There is not enough data in the MarkovChain to generate a word.");
		}
		if (arguments.Length < 1)
		{
			throw new GeneratorException("You must supply the approximateLength argument to the MarkovChain: " + this.Name);
		}
		int length;
		// The first argument is the target length as text, e.g. "[Chain(6)]" in a Prototype passes
		// "6"; int.Parse throws if it is not a number.
		length = int.Parse(arguments[0]);
		bool retry;
		retry = false;
		string output;
		output = string.Empty;
		// Here retry being true means the word is finished; it turns false when the last fragment
		// has no recorded follower, and the outer loop starts over from a fresh start fragment.
		while (!retry)
		{
			output = startData.Pick(random);
			retry = true;
			// Each step looks up the last StepSize characters and appends a whole picked follower,
			// so the result can pass the target. With the "alpha" tables and target 5: "al" →
			// "alph" → "alpha", length 5, done.
			while (output.Length < length)
			{
				string lookup;
				lookup = output.Substring(output.Length - chainLength);
				if (chainData.ContainsKey(lookup))
				{
					output = output + chainData[lookup].Pick(random);
				}
				else
				{
					retry = false;
					break;
				}
			}
		}
		return output;
	}
	public override void ReadXml(XmlElement element)
	{
		string data;
		StringReader reader;
		base.ReadXml(element);
		// StepSize must be present as an integer; items are the lines of the element's first child
		// text, and the tables are rebuilt from them at once.
		memberStepSize = int.Parse(element.GetAttribute("StepSize"));
		memberItems.Clear();
		data = element.FirstChild.Value;
		reader = new StringReader(data);
		while (reader.Peek() > -1)
		{
			memberItems.Add(reader.ReadLine());
		}
		Refresh();
	}
	public override void WriteXml(XmlElement element)
	{
		base.WriteXml(element);
		// Items go one per line into a single text node, the format ReadXml splits with ReadLine.
		element.SetAttribute("StepSize", memberStepSize.ToString());
		StringWriter writer;
		writer = new StringWriter();
		foreach (string item in memberItems)
		{
			writer.WriteLine(item);
		}
		XmlText data;
		data = element.OwnerDocument.CreateTextNode(writer.ToString());
		element.AppendChild(data);
	}
}

/// <summary>
/// Builds a string from randomly chosen single characters; ReadXml keeps only the first character
/// of each non-empty line, so each item is one character.
/// </summary>
public class Randomizer : Mechanism
{
	private List<string> memberItems = new List<string>();
	public List<string> Items {
		get {
			return memberItems;
		}
	}
	public override string Generate(AttributeSet attributes, Random random, params string[] arguments)
	{
		if (memberItems.Count == 0)
		{
			return string.Empty;
		}
		// Exactly two arguments are needed, the minimum and maximum count, e.g. "[Letters(3,6)]".
		if (arguments.Length != 2)
		{
			throw new GeneratorException("Randomizer requires two parameters, MinLength, and MaxLength.");
		}
		int min;
		int max;
		int stopLength;
		StringBuilder output;
		min = int.Parse(arguments[0]);
		max = int.Parse(arguments[1]);
		// The upper bound is exclusive: arguments 3 and 6 give 3, 4 or 5 picks, each drawn
		// independently so characters can repeat.
		stopLength = random.Next(min, max);
		output = new StringBuilder();
		for (int i = 0; i < stopLength; i++)
		{
			int itemIndex;
			itemIndex = random.Next(0, memberItems.Count);
			output.Append(memberItems[itemIndex]);
		}
		return output.ToString();
	}
	public override void ReadXml(XmlElement element)
	{
		string data;
		StringReader reader;
		base.ReadXml(element);
		// Lines are appended to any existing items without clearing, and empty lines are dropped.
		data = element.FirstChild.Value;
		reader = new StringReader(data);
		while (reader.Peek() > -1)
		{
			string itemData;
			itemData = reader.ReadLine();
			if (itemData.Length > 0)
			{
				memberItems.Add(itemData.Substring(0, 1));
			}
		}
	}
	public override void WriteXml(XmlElement element)
	{
		base.WriteXml(element);
		StringWriter writer;
		writer = new StringWriter();
		foreach (string item in memberItems)
		{
			if (item.Length > 0)
			{
				writer.WriteLine(item.Substring(0, 1));
			}
		}
		XmlText data;
		data = element.OwnerDocument.CreateTextNode(writer.ToString());
		element.AppendChild(data);
	}
}

/// <summary>
/// Named integer attributes where values for the same name add up and 0 marks a plain tag; the text
/// form kept in StaticList items is semicolon-separated, e.g. "str+2;dex-1;noble".
/// </summary>
[Serializable()]
public class AttributeSet : ICloneable, IEnumerable<KeyValuePair<string, int>>
{
	#region Fields
	private Dictionary<string, int> attributes = new Dictionary<string, int>();
	#endregion

	#region Accessor Methods
	/// <summary>
	/// Returns a new set, a copy of a with each of b's values added, so str+2 and str+1 give str+3;
	/// neither operand changes.
	/// </summary>
	public static AttributeSet operator +(AttributeSet a, AttributeSet b)
	{
		AttributeSet result;
		result = (AttributeSet)a.Clone();
		foreach (var item in b.attributes)
		{
			result.AddAttribute(item.Key, item.Value);
		}
		return result;
	}
	/// <summary>
	/// Reads through the Dictionary indexer, so an absent name throws KeyNotFoundException; check
	/// Contains first.
	/// </summary>
	public int this[string name]
	{
		get
		{
			return attributes[name];
		}
	}
	/// <summary>
	/// Merges another set into this one in place, summing shared keys; StaticList.Generate uses it
	/// to collect item attributes into the result.
	/// </summary>
	public void Add(AttributeSet attributes)
	{
		foreach (var kvp in attributes.attributes)
		{
			AddAttribute(kvp.Key, kvp.Value);
		}
	}
	#endregion
	#region Class Methods
	/// <summary>
	/// Each ';'-separated piece is parsed: "str+2" adds 2, "dex-1" adds -1, and a piece with no
	/// sign adds the name with 0. '+' is checked before '-', pieces with more than one of that sign
	/// or an empty side are ignored, and repeated names sum through AddAttribute.
	/// </summary>
	public static AttributeSet FromString(string text)
	{
		AttributeSet attrSet;
		attrSet = new AttributeSet();
		string[] splitAttr;
		splitAttr = text.Split(';');
		foreach (var item in splitAttr)
		{
			if (item == null || item.Length == 0)
			{
				continue;
			}
			if (item.IndexOf('+') > -1)
			{
				string[] splitComps;
				splitComps = item.Split('+');
				if (splitComps.Length == 2 && splitComps[0].Length != 0 && splitComps[1].Length != 0)
				{
					// int.Parse throws on a value that is not numeric.
					attrSet.AddAttribute(splitComps[0].Trim(), int.Parse(splitComps[1].Trim()));
				}
			}
			else if (item.IndexOf('-') > -1)
			{
				string[] splitComps;
				splitComps = item.Split('-');
				if (splitComps.Length == 2 && splitComps[0].Length != 0 && splitComps[1].Length != 0)
				{
					attrSet.AddAttribute(splitComps[0].Trim(), -int.Parse(splitComps[1].Trim()));
				}
			}
			else
			{
				attrSet.AddAttribute(item.Trim(), 0);
			}
		}
		return attrSet;
	}
	public void AddAttribute(string attribute, int value)
	{
		if (attributes.ContainsKey(attribute))
		{
			attributes[attribute] = attributes[attribute] + value;
			return;
		}
		attributes[attribute] = value;
	}
	public bool Contains(string attribute)
	{
		return attributes.ContainsKey(attribute);
	}
	/// <summary>
	/// Inverse of FromString: zero prints the bare name, a negative value already carries its minus
	/// sign, a positive one gets "+", so str=2, dex=-1, noble=0 prints "str+2;dex-1;noble" in
	/// dictionary order.
	/// </summary>
	public override string ToString()
	{
		List<string> output;
		output = new List<string>();
		foreach (var item in attributes)
		{
			if (item.Value == 0)
			{
				output.Add(item.Key);
			}
			else if (item.Value < 0)
			{
				output.Add(item.Key + item.Value.ToString());
			}
			else
			{
				output.Add(item.Key + "+" + item.Value.ToString());
			}
		}
		return string.Join(";", output.ToArray());
	}
	#endregion
	#region ICloneable Members
	/// <summary>
	/// Copies every pair into a new set; values are ints, so the clone shares no state with the
	/// original.
	/// </summary>
	public object Clone()
	{
		AttributeSet clone;
		clone = new AttributeSet();
		foreach (var item in attributes)
		{
			clone.attributes.Add(item.Key, item.Value);
		}
		return clone;
	}
	#endregion

	#region IEnumerable<KeyValuePair<string,int>> Members
	public IEnumerator<KeyValuePair<string, int>> GetEnumerator()
	{
		foreach (var kvp in attributes)
		{
			yield return kvp;
		}
	}

	#endregion

	#region IEnumerable Members
	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}
	#endregion
}

/// <summary>
/// Picks one fixed item uniformly and copies its attributes into the caller's set, which is how
/// attributes reach a GeneratorResult.
/// </summary>
public class StaticList : Mechanism
{
	private List<StaticListItem> memberItems = new List<StaticListItem>();
	public List<StaticListItem> Items {
		get {
			return memberItems;
		}
	}
	public override string Generate(AttributeSet attributes, Random random, params string[] arguments)
	{
		if (memberItems.Count == 0)
		{
			return string.Empty;
		}
		int index;
		index = random.Next(0, memberItems.Count);
		StaticListItem item;
		item = memberItems[index];
		// Adds into the passed set, so every StaticList reached during one Generate call,
		// including through a Prototype, adds to the same result.
		attributes.Add(item.Attributes);
		return item.Text;
	}
	public override void ReadXml(XmlElement element)
	{
		base.ReadXml(element);
		XmlNode item;
		item = element.FirstChild;
		// Items are read only when the first child node is an Item element; otherwise nothing is
		// added. Each Item's Name attribute is its text, and its optional text content is parsed
		// by AttributeSet.FromString.
		if (item != null && item.Name == "Item")
		{
			while (item != null)
			{
				if (item is XmlElement)
				{
					XmlElement child;
					child = (XmlElement)item;
					string text;
					AttributeSet attributes;
					text = child.GetAttribute("Name");
					if (child.FirstChild != null)
					{
						attributes = AttributeSet.FromString(child.FirstChild.Value);
					}
					else
					{
						attributes = new AttributeSet();
					}
					memberItems.Add(new StaticListItem(text, attributes));
				}
				item = item.NextSibling;
			}
		}
	}
	public override void WriteXml(XmlElement element)
	{
		base.WriteXml(element);
		foreach (StaticListItem item in memberItems)
		{
			XmlElement child;
			child = element.OwnerDocument.CreateElement("Item");
			child.SetAttribute("Name", item.Text);
			// Attributes are written as the Item's text in FromString format so ReadXml can
			// restore them.
			child.AppendChild(element.OwnerDocument.CreateTextNode(item.Attributes.ToString()));
			element.AppendChild(child);
		}
	}
}

/// <summary>
/// Owns the named top-level mechanisms, the default one and the tag-to-class table used on load,
/// and is the entry point for generating, saving and loading.
/// </summary>
public class Generator : IXmlDocumentSerializable, IMechanismContainer
{
	/// <summary>
	/// Built lazily on first access by scanning this assembly for classes whose direct base class
	/// is Mechanism; classes derived from those are not included, and the list is shared by every
	/// Generator.
	/// </summary>
	private static List<Type> memberWellKnownMechanisms;
	public static List<Type> WellKnownMechanisms {
		get {
			if (memberWellKnownMechanisms == null)
			{
				memberWellKnownMechanisms = new List<Type>();
				Type[] types;
				types = Assembly.GetExecutingAssembly().GetTypes();
				foreach (Type type in types)
				{
					if (type.BaseType == typeof(Mechanism))
					{
						memberWellKnownMechanisms.Add(type);
					}
				}
			}
			return memberWellKnownMechanisms;
		}
	}
	private Dictionary<string, Mechanism> memberMechanisms = new Dictionary<string, Mechanism>();
	private Dictionary<string, Type> memberMechanismTypes = new Dictionary<string, Type>();
	private Mechanism memberDefaultMechanism;
	private DefinitionSet memberDefinitions = new DefinitionSet();
	public Dictionary<string, Mechanism> Mechanisms {
		get {
			return memberMechanisms;
		}
	}
	public Dictionary<string, Type> MechanismTypes {
		get {
			return memberMechanismTypes;
		}
	}
	public Mechanism DefaultMechanism {
		get {
			return memberDefaultMechanism;
		}
		set {
			memberDefaultMechanism = value;
		}
	}
	public DefinitionSet Definitions {
		get {
			return memberDefinitions;
		}
	}
	/// <summary>
	/// Filling the type table here lets ReadXml map element tags to classes on a freshly created
	/// Generator.
	/// </summary>
	public Generator()
	{
		this.ResetMechanismTypes();
	}
	public void ResetMechanismTypes()
	{
		memberMechanismTypes.Clear();
		List<Type> wellKnown;
		wellKnown = WellKnownMechanisms;
		foreach (Type type in wellKnown)
		{
			// Keyed by the short class name, which matches the element tag WriteXml writes.
			memberMechanismTypes.Add(type.Name, type);
		}
	}
	/// <summary>
	/// Sets the back reference before storing; Dictionary.Add throws if a mechanism with this Name
	/// is already present.
	/// </summary>
	public void AddMechanism(Mechanism mechanism)
	{
		mechanism.Generator = this;
		memberMechanisms.Add(mechanism.Name, mechanism);
	}
	/// <summary>
	/// Uses a new Random per call; the overloads taking a Random let a caller share or seed one.
	/// </summary>
	public GeneratorResult Generate()
	{
		return this.Generate(new Random());
	}
	public GeneratorResult Generate(Random random)
	{
		if (memberDefaultMechanism == null)
		{
			throw new GeneratorException("There is no DefaultMechanism for this generator.");
		}
		GeneratorResult output;
		output = new GeneratorResult();
		// No arguments are passed, so a MarkovChain or Randomizer with items, used as the default,
		// raises a GeneratorException.
		output.Text = memberDefaultMechanism.Generate(output.Attributes, random);
		return output;
	}
	public GeneratorResult Generate(string mechanismName)
	{
		return this.Generate(mechanismName, new Random());
	}
	public GeneratorResult Generate(string mechanismName, Random random)
	{
		if (!memberMechanisms.ContainsKey(mechanismName))
		{
			throw new GeneratorException("There is no Mechanism in the generator called: " + mechanismName);
		}
		GeneratorResult output;
		Mechanism target;
		output = new GeneratorResult();
		target = memberMechanisms[mechanismName];
		output.Text = target.Generate(output.Attributes, random);
		return output;
	}
	public void Save(string path)
	{
		XmlTransformer.SaveObject(path, this, "Coefficient Sapphire Generator");
	}
	public static Generator Load(string path)
	{
		Generator output;
		output = new Generator();
		XmlTransformer.LoadObject(path, output);
		return output;
	}
	public static Generator LoadXml(string xml)
	{
		Generator output;
		output = new Generator();
		XmlTransformer.LoadXml(xml, output);
		return output;
	}
	#region IXmlDocumentSerializable
	public virtual void WriteXml(XmlElement element)
	{
		if (memberDefaultMechanism != null)
		{
			element.SetAttribute("DefaultMechanism", memberDefaultMechanism.Name);
		}
		XmlTransformer.AddElement(element, "Definitions", memberDefinitions);
		foreach (var kvp in memberMechanisms)
		{
			XmlTransformer.AddElement(element, kvp.Value.GetType().Name, kvp.Value);
		}
	}
	/// <summary>
	/// Reads Definitions and mechanisms in document order but resolves DefaultMechanism after all
	/// children, so the default may appear anywhere; a name with no match throws
	/// MissingFieldException, while an absent or empty attribute leaves the default unset.
	/// </summary>
	public virtual void ReadXml(XmlElement element)
	{
		XmlNode child;
		string defaultMech;
		defaultMech = null;
		if (element.HasAttribute("DefaultMechanism"))
		{
			defaultMech = element.GetAttribute("DefaultMechanism");
		}
		child = element.FirstChild;
		while (child != null)
		{
			if (child.NodeType == XmlNodeType.Element)
			{
				XmlElement childElement;
				childElement = (XmlElement)child;
				switch (child.Name)
				{
				// A Definitions element replaces the current set with a newly read one rather than
				// merging into it.
				case "Definitions":
					DefinitionSet defSet;
					defSet = new DefinitionSet();
					defSet.ReadXml(childElement);
					memberDefinitions = defSet;
					break;
				default:
					if (memberMechanismTypes.ContainsKey(child.Name))
					{
						Type mechanismType;
						Mechanism mechanism;
						mechanismType = memberMechanismTypes[child.Name];
						mechanism = (Mechanism)Activator.CreateInstance(mechanismType);
						mechanism.IsImported = false;
						// Generator must be set before ReadXml, since a MechanismSet reads the
						// type table through it.
						mechanism.Generator = this;
						mechanism.ReadXml(childElement);
						this.AddMechanism(mechanism);
					}
					break;
				}
			}
			child = child.NextSibling;
		}
		if (defaultMech == null)
		{
			return;
		}
		if (defaultMech.Length == 0)
		{
			return;
		}
		if (memberMechanisms.ContainsKey(defaultMech))
		{
			memberDefaultMechanism = memberMechanisms[defaultMech];
			return;
		}
		throw new MissingFieldException("Specified default mechanism does not exist.");
	}
	#endregion
	#region IMechanismContainer
	/// <summary>
	/// A new list is built on each access, so adding to or removing from it leaves the generator
	/// unchanged.
	/// </summary>
	List<Mechanism> IMechanismContainer.Mechanisms {
		get {
			List<Mechanism> output;
			output = new List<Mechanism>();
			foreach (var kvp in memberMechanisms)
			{
				output.Add(kvp.Value);
			}
			return output;
		}
	}
	public void RemoveMechanism(Mechanism mechanism)
	{
		memberMechanisms.Remove(mechanism.Name);
	}
	/// <summary>
	/// The clash check comes first so nothing changes when it throws; renaming to the current name
	/// also throws, as that key exists.
	/// </summary>
	public void RenameMechanism(Mechanism mechanism, string newName)
	{
		if (memberMechanisms.ContainsKey(newName))
		{
			throw new ArgumentException("newName is already in use in by the generator. Please pick another name.");
		}
		memberMechanisms.Remove(mechanism.Name);
		mechanism.Name = newName;
		memberMechanisms.Add(newName, mechanism);
	}
	#endregion
}

/// <summary>
/// Name-to-text map stored as Definition elements; the indexer returns null for an unknown name,
/// while Add throws on a duplicate.
/// </summary>
public class DefinitionSet : IXmlDocumentSerializable
{
	private Dictionary<string, string> definitions = new Dictionary<string, string>();
	public DefinitionSet()
	{
	}
	public string this[string name]
	{
		get {
			if (definitions.ContainsKey(name))
			{
				return definitions[name];
			}
			return null;
		}
	}
	public void Add(string name, string definition)
	{
		definitions.Add(name, definition);
	}
	public void Remove(string name)
	{
		definitions.Remove(name);
	}
	public void ReadXml(XmlElement element)
	{
		XmlNode current;
		current = element.FirstChild;
		while (current != null)
		{
			if (current is XmlElement)
			{
				XmlElement currentElement;
				string name;
				currentElement = (XmlElement)current;
				name = currentElement.GetAttribute("Name");
				// Every element child is read whatever its tag, and its first child's text becomes
				// the value; a repeated Name throws from Dictionary.Add.
				definitions.Add(name, currentElement.FirstChild.Value);
			}
			current = current.NextSibling;
		}
	}
	public void WriteXml(XmlElement element)
	{
		foreach (var kvp in definitions)
		{
			XmlElement definition;
			definition = element.OwnerDocument.CreateElement("Definition");
			definition.SetAttribute("Name", kvp.Key);
			definition.AppendChild(element.OwnerDocument.CreateTextNode(kvp.Value));
			element.AppendChild(definition);
		}
	}
}

/// <summary>
/// Fills a text template: [name(params):flags] becomes the output of the named top-level mechanism,
/// {name(params):flags} a built-in function, and a backslash before a bracket, parenthesis or brace
/// keeps it literal.
/// </summary>
public class Prototype : Mechanism
{
	/// <summary>
	/// IgnorePatternWhitespace makes the spaces in the pattern layout only; the (?&lt;!\\)
	/// lookbehinds stop escaped delimiters from matching, and the closing bracket is optional.
	/// </summary>
	private static Regex mechanismParser = new Regex(
@"(?<!\\)\[ (?<name>\w*) (?:(?<!\\)\((?<pars>.*?)(?<!\\)\))? (?:\:(?<args>\w*))? (?<!\\)\]?",
RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace
);
	private static Regex functionParser = new Regex(
@"(?<!\\)\{ (?<name>\w*) (?:(?<!\\)\((?<pars>.*?)(?<!\\)\))? (?:\:(?<args>\w*))? (?<!\\)\}?",
RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace
);
	private string memberPattern;
	public string Pattern {
		get {
			return memberPattern;
		}
		set {
			memberPattern = value;
		}
	}
	/// <summary>
	/// Two passes: mechanisms first, then functions over the expanded text, then escape backslashes
	/// are removed. For "[First:u]{possession} sword" where First yields "iris", pass one gives
	/// "Iris{possession} sword" and pass two "Iris' sword"; "ana" would give "Ana's sword".
	/// </summary>
	public override string Generate(AttributeSet attributes, Random random, params string[] arguments)
	{
		if (memberPattern == null)
		{
			return string.Empty;
		}
		Replacer replacer;
		string output;
		replacer = new Replacer(this.Generator.Mechanisms, random, attributes);
		output = mechanismParser.Replace(memberPattern, new MatchEvaluator(replacer.ReplaceMechanisms));
		// Possession reads the character before each function match, and those match positions
		// index into this expanded text, so it must be stored before the second pass.
		replacer.Text = output;
		return UnescapeString(functionParser.Replace(output, new MatchEvaluator(replacer.ReplaceFunctions)));
	}
	public override void ReadXml(XmlElement element)
	{
		base.ReadXml(element);
		// The pattern is the element's first child text, as WriteXml stores it.
		memberPattern = element.FirstChild.Value;
	}
	public override void WriteXml(XmlElement element)
	{
		base.WriteXml(element);
		XmlText data;
		data = element.OwnerDocument.CreateTextNode(memberPattern);
		element.AppendChild(data);
	}
	/// <summary>
	/// Removes the backslash from each escaped delimiter; other backslashes stay as they are.
	/// </summary>
	public static string UnescapeString(string text)
	{
		return text.Replace("\\(", "(").Replace("\\)", ")").Replace("\\{", "{").Replace("\\}", "}").Replace("\\[", "[").Replace("\\]", "]");
	}
	#region Nested Types
	/// <summary>
	/// Carries the shared mechanisms, Random and AttributeSet into the MatchEvaluator callbacks.
	/// </summary>
	private class Replacer
	{
		#region Fields
		private Dictionary<string, Mechanism> mechanisms;
		private Random random;
		private AttributeSet attributes;
		private string memberText;
		#endregion
		#region Constructors
		public Replacer(Dictionary<string, Mechanism> mechanisms, Random random, AttributeSet attributes)
		{
			this.attributes = attributes;
			this.mechanisms = mechanisms;
			this.random = random;
		}
		#endregion
		public string Text {
			get {
				return memberText;
			}
			set {
				memberText = value;
			}
		}
		#region Methods
		public string ReplaceMechanisms(Match match)
		{
			string name;
			string[] pars;
			string args;
			string output;
			name = match.Groups["name"].Value;
			pars = SplitParameters(match.Groups["pars"].Value);
			args = (match.Groups["args"].Value??string.Empty).ToLower();
			// Only the generator's top-level mechanisms are looked up, and an unknown name throws
			// KeyNotFoundException; parameters become the arguments, e.g. "[Letters(3,6)]" passes
			// "3" and "6".
			output = mechanisms[name].Generate(attributes, random, pars);
			// Flags are lowercased, and any flag text containing "u" capitalises the first
			// character of the result.
			if (args.Contains("u"))
			{
				output = Strings.Capitalize(output);
			}
			return output;
		}
		public string ReplaceFunctions(Match match)
		{
			string name;
			string[] pars;
			string args;
			string output;
			name = match.Groups["name"].Value;
			pars = SplitParameters(match.Groups["pars"].Value);
			args = (match.Groups["args"].Value??string.Empty).ToLower();
			output = string.Empty;
			// Only "possession" is recognised, in any case; any other function name yields an
			// empty string.
			switch (name.ToLower())
			{
			case "possession":
				output = Possession(match);
				break;
			}
			if (args.Contains("u"))
			{
				output = Strings.Capitalize(output);
			}
			return output;
		}
		private string[] SplitParameters(string parameters)
		{
			// Splits on commas or newlines outside brackets and trims; an empty parameter list
			// comes back as one empty piece, cleared below so "[Name]" passes no arguments.
			List<string> output = Strings.ContextSensitiveSplit(parameters, ',', '\n', true, true);
			if (output.Count == 0 || (output.Count == 1 && output[0].Length == 0))
			{
				output.Clear();
			}
			for (int i = 0; i < output.Count; i++)
			{
				output[i] = Prototype.UnescapeString(output[i]);
			}
			return output.ToArray();
		}
		/// <summary>
		/// Returns "'" after a lowercase s and "'s" after anything else; a function at the very
		/// start of the text yields an empty string.
		/// </summary>
		private string Possession(Match match)
		{
			if (match.Index > 0)
			{
				if (memberText[match.Index - 1] == 's')
				{
					return "'";
				}
				return "'s";
			}
			return string.Empty;
		}
		#endregion
	}
	#endregion
}

public class GeneratorException : Exception
{
	public GeneratorException(string message) : base(message)
	{
	}
}

/// <summary>
/// Holds the generated text and the attributes collected while producing it; ToString prints e.g.
/// "Iris [noble]".
/// </summary>
public class GeneratorResult
{
	private string memberText;
	public string Text {
		get {
			return memberText;
		}
		set {
			memberText = value;
		}
	}
	private AttributeSet memberAttributes;
	public AttributeSet Attributes {
		get {
			return memberAttributes;
		}
		set {
			memberAttributes = value;
		}
	}
	public GeneratorResult()
	{
		this.memberAttributes = new AttributeSet();
	}
	public GeneratorResult(string text, AttributeSet attributes)
	{
		this.memberText = text;
		this.memberAttributes = attributes;
	}
	public override string ToString()
	{
		return string.Format("{0} [{1}]", memberText, memberAttributes);
	}
}

/// <summary>
/// Lets a type write itself into, or read itself from, an element its caller has already created
/// and named.
/// </summary>
public interface IXmlDocumentSerializable
{
	void WriteXml(XmlElement element);
	void ReadXml(XmlElement element);
}

/// <summary>
/// Common surface of Generator and MechanismSet so callers can list, remove and rename mechanisms
/// in either.
/// </summary>
public interface IMechanismContainer
{
	List<Mechanism> Mechanisms {
		get;
	}
	void RemoveMechanism(Mechanism mechanism);
	void RenameMechanism(Mechanism mechanism, string newName);
}

public static class XmlTransformer
{
	/// <summary>
	/// The child is named by the caller, attached, then filled by the value, so the tag, usually
	/// the class name, is the caller's choice.
	/// </summary>
	public static void AddElement(XmlElement parent, string name, IXmlDocumentSerializable value)
	{
		XmlElement child;
		child = parent.OwnerDocument.CreateElement(name);
		parent.AppendChild(child);
		value.WriteXml(child);
	}
	/// <summary>
	/// The root element is named after the value's class; the comment goes above it.
	/// </summary>
	public static void SaveObject(string path, IXmlDocumentSerializable value, string comment)
	{
		XmlDocument document;
		XmlElement root;
		document = new XmlDocument();
		document.AppendChild(document.CreateComment(comment));
		root = document.CreateElement(value.GetType().Name);
		document.AppendChild(root);
		value.WriteXml(root);
		document.Save(path);
	}
	/// <summary>
	/// Reads the root element whatever its name; the value's ReadXml decides what it accepts.
	/// </summary>
	public static void LoadObject(string path, IXmlDocumentSerializable value)
	{
		XmlDocument document;
		document = new XmlDocument();
		document.Load(path);
		value.ReadXml(document.DocumentElement);
	}
	public static void LoadXml(string xml, IXmlDocumentSerializable value)
	{
		XmlDocument document;
		document = new XmlDocument();
		document.LoadXml(xml);
		value.ReadXml(document.DocumentElement);
	}
}

/// <summary>
/// Weighted random choice where each item's chance is its count over the total; Pick reads cached
/// running totals that Rebuild refreshes after every change unless an update is in progress.
/// </summary>
public class FrequencyTable<T>
{
	private Dictionary<T, int> frequencies = new Dictionary<T, int>();
	private List<T> pickItems = new List<T>();
	private List<int> pickTotals = new List<int>();
	private bool isUpdating;
	public int Count {
		get {
			return frequencies.Count;
		}
	}
	public void Add(T item, int frequency)
	{
		if (frequencies.ContainsKey(item))
		{
			frequencies[item] = frequencies[item] + frequency;
		}
		else
		{
			frequencies.Add(item, frequency);
		}
		Rebuild();
	}
	public void IncrementFrequency(T item)
	{
		Add(item, 1);
	}
	public void Clear()
	{
		frequencies.Clear();
		Rebuild();
	}
	/// <summary>
	/// Changes made until EndUpdate do not rebuild the running totals that Pick reads.
	/// </summary>
	public void BeginUpdate()
	{
		isUpdating = true;
	}
	public void EndUpdate()
	{
		isUpdating = false;
		Rebuild();
	}
	/// <summary>
	/// Needs a table with a positive total. With a=2 and b=3 the totals are [2,5] and target runs 0
	/// to 4: target 0 searches 1, not found, ~ gives 0 → a; target 1 finds 2 at index 0 → a;
	/// targets 2 to 4 land on index 1 → b, so a wins 2 times in 5.
	/// </summary>
	public T Pick(Random random)
	{
		int target;
		int index;
		target = random.Next(0, pickTotals[pickTotals.Count - 1]);
		// The first running total above target marks the item, so each item's chance is its share
		// of the whole.
		index = pickTotals.BinarySearch(target + 1);
		if (index < 0)
		{
			index = ~index;
		}
		return pickItems[index];
	}
	/// <summary>
	/// Items and totals follow dictionary order; any order works, since each item owns a span of
	/// totals as wide as its count.
	/// </summary>
	private void Rebuild()
	{
		if (isUpdating)
		{
			return;
		}
		int total;
		total = 0;
		pickItems.Clear();
		pickTotals.Clear();
		foreach (KeyValuePair<T, int> pair in frequencies)
		{
			total = total + pair.Value;
			pickItems.Add(pair.Key);
			pickTotals.Add(total);
		}
	}
}

public static class Strings
{
	/// <summary>
	/// Like Substring, but cut at the end of the text; empty when start is at or past the end.
	/// </summary>
	public static string SafeSubstring(string text, int start, int length)
	{
		if (start >= text.Length)
		{
			return string.Empty;
		}
		return text.Substring(start, Math.Min(length, text.Length - start));
	}
	/// <summary>
	/// Uppercases only the first character and leaves the rest; empty text is returned as is.
	/// </summary>
	public static string Capitalize(string text)
	{
		if (text.Length == 0)
		{
			return text;
		}
		return char.ToUpper(text[0]) + text.Substring(1);
	}
	/// <summary>
	/// Splits text at either separator, but not inside brackets, parentheses or braces. Empty text
	/// gives one empty piece.
	/// </summary>
	public static List<string> ContextSensitiveSplit(string text, char separator, char secondSeparator, bool trimPieces, bool keepBracketsWhole)
	{
		List<string> output;
		StringBuilder piece;
		int depth;
		output = new List<string>();
		piece = new StringBuilder();
		depth = 0;
		// Depth rises on any opening bracket and falls on any closing one without matching kinds,
		// and brackets stay in the piece. With ',' and '\n', "a, b(c,d), e" gives "a", "b(c,d)"
		// and "e" after trimming.
		foreach (char c in text)
		{
			if (keepBracketsWhole && (c == '(' || c == '[' || c == '{'))
			{
				depth++;
			}
			else if (keepBracketsWhole && (c == ')' || c == ']' || c == '}'))
			{
				depth--;
			}
			else if (depth == 0 && (c == separator || c == secondSeparator))
			{
				output.Add(piece.ToString());
				piece.Clear();
				continue;
			}
			piece.Append(c);
		}
		output.Add(piece.ToString());
		if (trimPieces)
		{
			for (int i = 0; i < output.Count; i++)
			{
				output[i] = output[i].Trim();
			}
		}
		return output;
	}
}
}
