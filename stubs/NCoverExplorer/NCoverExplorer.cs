// Stand-in for NCoverExplorer, the coverage viewer this machine lacks. It shows no window: it prints
// each coverage file it is given and what the file holds.
using System;
using System.IO;

namespace NCoverExplorer
{
	class NCoverExplorer
	{
		static void Main(string[] args)
		{
			foreach (string file in args)
			{
				Console.WriteLine("NCoverExplorer: opening " + file);
				Console.WriteLine(File.ReadAllText(file));
			}
		}
	}
}
