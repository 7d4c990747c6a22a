using System;
using NUnit.Framework;

namespace SampleTests
{
	[TestFixture]
	public class ArithmeticTests
	{
		[Test]
		public void AddsTwoNumbers()
		{
			Console.WriteLine("Adding 2 and 2");
			Assert.AreEqual(4, 2 + 2);
		}

		[Test]
		public void SubtractsTwoNumbers()
		{
			Assert.AreEqual(1, 3 - 1, "Three less one");
		}
	}

	[TestFixture]
	public class PendingTests
	{
		[Test, Ignore("Not written yet")]
		public void DividesByZero()
		{
		}
	}
}
