using System;
namespace Coefficient.Sapphire {
/// <summary>
/// Prints five results from a generator file: from its default mechanism, or from the mechanism
/// named by the second argument.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		Generator generator;
		if (args.Length < 1)
		{
			Console.Error.WriteLine("Usage: dotnet run --project example -- <generator.xml> [mechanism]");
			return 1;
		}
		generator = Generator.Load(args[0]);
		try
		{
			for (int i = 0; i < 5; i++)
			{
				if (args.Length > 1)
				{
					Console.WriteLine(generator.Generate(args[1]));
				}
				else
				{
					Console.WriteLine(generator.Generate());
				}
			}
		}
		catch (GeneratorException exception)
		{
			Console.Error.WriteLine(exception.Message);
			return 1;
		}
		return 0;
	}
}
}
