/*
 * Exercises the generator library through xUnit facts: each fact builds a generator from inline
 * XML or in code, generates with a seeded Random where the outcome is random, and asserts on text,
 * attributes or exceptions. The facts cover loading, generating by default or by name, each
 * mechanism kind, saving and reloading, attribute arithmetic and the editing calls. The only
 * things the facts share are the constant XML and a helper that wraps a pattern in a prototype
 * named P. Facts that save write temporary files and delete them after reading.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
namespace Coefficient.Sapphire.Tests {
public class GeneratorTests
{
	/// <summary>
	/// One element per mechanism kind, plus definitions, a nested set and an element of unknown
	/// kind, so several facts can check loading, defaults and saving against it. Its default is the
	/// Name prototype, which calls First and Last.
	/// </summary>
	private const string EveryMechanism = @"<Generator DefaultMechanism=""Name"">
<Definitions><Definition Name=""male"">A man's name</Definition></Definitions>
<Prototype Name=""Name"">[First] [Last:u]{possession}</Prototype>
<StaticList Name=""First""><Item Name=""Ann"">brave;size+2</Item><Item Name=""Bea"">age-1</Item></StaticList>
<StaticList Name=""Last""><Item Name=""jones"" /></StaticList>
<MarkovChain Name=""Markov"" StepSize=""2"">anna
bella
</MarkovChain>
<Randomizer Name=""Rand"">ab
c
d
</Randomizer>
<MechanismSet Name=""Set""><StaticList Name=""Inner""><Item Name=""x"" /></StaticList><Prototype Name=""Other"">y</Prototype></MechanismSet>
<Unknown Name=""Skipped"">z</Unknown>
</Generator>";

	/// <summary>
	/// Puts the given mechanism elements and a prototype P with the given pattern inside a
	/// Generator element, then generates P with a Random seeded by seed, so the same inputs always
	/// give the same text.
	/// </summary>
	private static string GenerateText(string mechanisms, string pattern, int seed)
	{
		Generator generator;
		generator = Generator.LoadXml("<Generator>" + mechanisms + "<Prototype Name=\"P\">" + pattern + "</Prototype></Generator>");
		return generator.Generate("P", new Random(seed)).Text;
	}

	[Fact]
	public void LoadXmlKnowsEachMechanismByItsClassName()
	{
		Generator generator;
		generator = Generator.LoadXml(EveryMechanism);
		Assert.IsType<Prototype>(generator.Mechanisms["Name"]);
		Assert.IsType<StaticList>(generator.Mechanisms["First"]);
		Assert.IsType<MarkovChain>(generator.Mechanisms["Markov"]);
		Assert.IsType<Randomizer>(generator.Mechanisms["Rand"]);
		Assert.IsType<MechanismSet>(generator.Mechanisms["Set"]);
		// An element whose name matches no mechanism class is expected to be left out rather than
		// make loading fail.
		Assert.False(generator.Mechanisms.ContainsKey("Skipped"));
		Assert.Equal("A man's name", generator.Definitions["male"]);
		Assert.Same(generator.Mechanisms["Name"], generator.DefaultMechanism);
		// A DefaultMechanism naming no mechanism is expected to fail at load time with
		// MissingFieldException, not later at generation.
		Assert.Throws<MissingFieldException>(() => Generator.LoadXml("<Generator DefaultMechanism=\"Nobody\"><Prototype Name=\"P\">x</Prototype></Generator>"));
	}

	[Fact]
	public void GenerateUsesTheDefaultMechanism()
	{
		GeneratorResult result;
		result = Generator.LoadXml(EveryMechanism).Generate(new Random(1));
		// ":u" turns "jones" into "Jones", and "{possession}" adds only an apostrophe after a
		// trailing s. ToString appends the picked item's attributes in brackets. Either item can
		// be picked, so both outcomes are accepted.
		Assert.Contains(result.ToString(), new[] { "Ann Jones' [brave;size+2]", "Bea Jones' [age-1]" });
	}

	[Fact]
	public void GenerateThrowsGeneratorExceptionWithoutADefaultOrForAnUnknownName()
	{
		Generator generator;
		generator = Generator.LoadXml("<Generator><Prototype Name=\"P\">x</Prototype></Generator>");
		// Without a DefaultMechanism attribute, the parameterless Generate has nothing to run and
		// is expected to throw GeneratorException, as is a name missing from Mechanisms.
		Assert.Throws<GeneratorException>(() => generator.Generate());
		Assert.Throws<GeneratorException>(() => generator.Generate("Nobody"));
	}

	[Fact]
	public void GenerateUsesTheNamedMechanism()
	{
		Assert.Contains(Generator.LoadXml(EveryMechanism).Generate("First", new Random(2)).Text, new[] { "Ann", "Bea" });
	}

	[Fact]
	public void PrototypeCallsMechanismsAndKeepsEscapedBrackets()
	{
		string mechanisms;
		mechanisms = "<StaticList Name=\"First\"><Item Name=\"jess\" /></StaticList><StaticList Name=\"Last\"><Item Name=\"smith\" /></StaticList><Randomizer Name=\"Rand\">z</Randomizer>";
		// Traced: "jess" becomes "Jess'" because it ends in s, and "smith" becomes "Smith's".
		// Rand( 2 , 3 ) gives two z's despite the spaces. The backslash-escaped brackets,
		// parentheses and braces come out literally.
		Assert.Equal("Jess' Smith's zz [x] (y) {z}", GenerateText(mechanisms, "[First:u]{possession} [Last:u]{possession} [Rand( 2 , 3 )] \\[x\\] \\(y\\) \\{z\\}", 0));
	}

	[Fact]
	public void StaticListAddsThePickedItemsAttributes()
	{
		Generator generator;
		GeneratorResult result;
		generator = Generator.LoadXml("<Generator><StaticList Name=\"L\"><Item Name=\"Ann\">brave;size+2;age-1</Item><Item Name=\"Bea\">brave;size+2;age-1</Item></StaticList><Prototype Name=\"P\">[L] [L]</Prototype></Generator>");
		result = generator.Generate("P", new Random(3));
		Assert.All(result.Text.Split(' '), name => Assert.Contains(name, new[] { "Ann", "Bea" }));
		// Both items carry the same attributes, so any pick gives a fixed sum: size 2+2=4, age
		// -1-1=-2, and brave once.
		Assert.Equal("brave;size+4;age-2", result.Attributes.ToString());
	}

	[Fact]
	public void MarkovChainBuildsWordsFromWholeChunksOfItsSamples()
	{
		string markov;
		markov = "<MarkovChain Name=\"Markov\" StepSize=\"2\">abcdef\nxcdyz</MarkovChain>";
		for (int seed = 0; seed < 50; seed++)
		{
			// Every one of the 50 seeds is expected to give exactly "abcdef", so the cd inside
			// "xcdyz" must never join a word built from the first sample.
			Assert.Equal("abcdef", GenerateText(markov, "[Markov(6)]", seed));
		}
	}

	[Fact]
	public void MarkovChainThrowsGeneratorExceptionWithoutALengthOrEnoughData()
	{
		Generator generator;
		generator = Generator.LoadXml(EveryMechanism);
		// The constant's Markov chain is called with no length, and two one-letter samples cannot
		// fill a length of 4. Both cases are expected to throw.
		Assert.Throws<GeneratorException>(() => generator.Generate("Markov"));
		Assert.Throws<GeneratorException>(() => GenerateText("<MarkovChain Name=\"M\" StepSize=\"2\">a\nb</MarkovChain>", "[M(4)]", 0));
	}

	[Fact]
	public void RandomizerStringsSingleCharactersOfItsLines()
	{
		string text;
		for (int seed = 0; seed < 20; seed++)
		{
			text = GenerateText("<Randomizer Name=\"Rand\">ab\nc\nd</Randomizer>", "[Rand(3,6)]", seed);
			// Parameters 3 and 6 give lengths 3 to 5, so the upper bound is exclusive. Letters
			// come only from a, c and d because the line "ab" is kept as "a", as the save fact
			// shows.
			Assert.InRange(text.Length, 3, 5);
			Assert.All(text, letter => Assert.Contains(letter, "acd"));
		}
	}

	[Fact]
	public void RandomizerThrowsGeneratorExceptionWithoutTwoParameters()
	{
		Assert.Throws<GeneratorException>(() => Generator.LoadXml(EveryMechanism).Generate("Rand"));
		Assert.Throws<GeneratorException>(() => GenerateText("<Randomizer Name=\"Rand\">a</Randomizer>", "[Rand(3)]", 0));
	}

	[Fact]
	public void MechanismSetPicksEachOfItsNestedMechanisms()
	{
		Generator generator;
		generator = Generator.LoadXml(EveryMechanism);
		// Twenty seeds are expected to reach both nested mechanisms: the list gives x and the
		// prototype gives y. Distinct and OrderBy make the check independent of how often each is
		// picked.
		Assert.Equal(new[] { "x", "y" }, Enumerable.Range(0, 20).Select(seed => generator.Generate("Set", new Random(seed)).Text).Distinct().OrderBy(text => text));
	}

	[Fact]
	public void SaveWritesAFileThatLoadsBackTheSame()
	{
		string first;
		string second;
		Generator loaded;
		first = Path.GetTempFileName();
		second = Path.GetTempFileName();
		// Saving, loading and saving again must give identical files. The asserts after that check
		// that the contents survived the round trip.
		Generator.LoadXml(EveryMechanism).Save(first);
		loaded = Generator.Load(first);
		loaded.Save(second);
		Assert.Equal(File.ReadAllText(first), File.ReadAllText(second));
		File.Delete(first);
		File.Delete(second);
		Assert.Equal("A man's name", loaded.Definitions["male"]);
		Assert.Equal("Name", loaded.DefaultMechanism.Name);
		Assert.Equal(new[] { "anna", "bella" }, ((MarkovChain)loaded.Mechanisms["Markov"]).Items);
		Assert.Equal(new[] { "a", "c", "d" }, ((Randomizer)loaded.Mechanisms["Rand"]).Items);
		Assert.Equal("age-1", ((StaticList)loaded.Mechanisms["First"]).Items[1].Attributes.ToString());
		Assert.Equal(2, ((MechanismSet)loaded.Mechanisms["Set"]).Mechanisms.Count);
	}

	[Fact]
	public void AttributeSetTextFormReadsBackAndSetsSum()
	{
		AttributeSet set;
		AttributeSet sum;
		set = AttributeSet.FromString("brave;size+2;age-1");
		Assert.Equal("brave;size+2;age-1", AttributeSet.FromString(set.ToString()).ToString());
		// + sums values by name (2+3 gives size 5) and returns a new set, so set still lacks tall.
		// Add changes set in place: age -1 plus -2 gives -3.
		sum = set + AttributeSet.FromString("size+3;tall");
		Assert.Equal(5, sum["size"]);
		Assert.True(sum.Contains("tall"));
		Assert.False(set.Contains("tall"));
		set.Add(AttributeSet.FromString("age-2"));
		Assert.Equal(-3, set["age"]);
	}

	[Fact]
	public void EditedGeneratorGeneratesAndSavesAsEdited()
	{
		Generator generator;
		StaticList list;
		Prototype prototype;
		MechanismSet set;
		Prototype one;
		Prototype two;
		string path;
		generator = new Generator();
		list = new StaticList();
		list.Name = "List";
		list.Items.Add(new StaticListItem("Ann", AttributeSet.FromString("brave")));
		prototype = new Prototype();
		prototype.Name = "Proto";
		prototype.Pattern = "[Names] [Set]!";
		set = new MechanismSet();
		set.Name = "Set";
		one = new Prototype();
		one.Pattern = "one";
		two = new Prototype();
		two.Name = "Two";
		two.Pattern = "two";
		generator.AddMechanism(list);
		generator.AddMechanism(prototype);
		generator.AddMechanism(set);
		generator.AddMechanism(two);
		generator.RemoveMechanism(two);
		generator.RenameMechanism(list, "Names");
		// Renaming to a name another mechanism already holds is expected to throw
		// ArgumentException.
		Assert.Throws<ArgumentException>(() => generator.RenameMechanism(prototype, "Names"));
		set.AddMechanism(one);
		set.AddMechanism(two);
		set.RemoveMechanism(two);
		set.RenameMechanism(one, "Inner");
		generator.Definitions.Add("male", "A man's name");
		generator.Definitions.Add("gone", "Removed");
		generator.Definitions.Remove("gone");
		// A missing definition is expected to read as null rather than throw.
		Assert.Null(generator.Definitions["gone"]);
		generator.DefaultMechanism = prototype;
		// Set is left holding only "one", so the result is fixed: Ann, one, the literal "!", then
		// Ann's attribute brave.
		Assert.Equal("Ann one! [brave]", generator.Generate().ToString());
		path = Path.GetTempFileName();
		generator.Save(path);
		generator = Generator.Load(path);
		File.Delete(path);
		Assert.Equal("Ann one! [brave]", generator.Generate().ToString());
		// The removed "Two" must not come back after reload, and the keys are expected in this
		// order.
		Assert.Equal(new[] { "Names", "Proto", "Set" }, generator.Mechanisms.Keys);
		Assert.Equal("Inner", ((MechanismSet)generator.Mechanisms["Set"]).Mechanisms.Single().Name);
		Assert.Equal("A man's name", generator.Definitions["male"]);
		Assert.Null(generator.Definitions["gone"]);
	}
}
}
