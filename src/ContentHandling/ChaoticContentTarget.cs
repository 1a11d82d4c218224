/*
 * Wraps another content target for testing. Before each send it shows a console menu and waits
 * briefly for a key. It echoes any key that was pressed, then passes the content on to the wrapped
 * target.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
	internal class ChaoticContentTarget : IContentTarget
	{
		/// <summary>
		/// DO NOT WORRY ABOUT THIS CLASS!
		/// It is used to simulate disaster scenarios during testing. Really.
		/// </summary>
		private readonly IContentTarget _inner;

		public ChaoticContentTarget(IContentTarget inner)
		{
			_inner = inner;
		}

		public void Dispose()
		{
			_inner.Dispose();
		}

		public Task<IResponseContent> SendContentAsync(IContent content, CancellationToken cancellation)
		{
			Console.WriteLine("It's time to send content to the collector again. What would you like to do?");
			Console.WriteLine("   [SPACE] Send to collector (Default)");
			Console.WriteLine("   [X] Throw an exception");
			Console.WriteLine();

			const int countDown = 5;

			Console.WriteLine("Choose an option above within {0} seconds", countDown);

			var i = countDown;

			// Counts down from 5, printing 4, 3, 2, 1 and 0. Each digit is followed by up to three
			// dots with 300 ms between them, about 4.5 seconds in total. The wait ends early once
			// a key is available.
			while (i-- > 0 && !Console.KeyAvailable)
			{
				Console.Write("{0}", i);
				for (var dotsWaited = 3; --dotsWaited >= 0 && !Console.KeyAvailable; Console.Write("."))
				{
					Thread.Sleep(300);
				}
			}

			Console.WriteLine();

			if (Console.KeyAvailable)
			{
				// Reads the key with intercept set to true, so the key itself is not echoed to the
				// console.
				var input = Console.ReadKey(true);
				Console.WriteLine("You chose: {0}", input);
			}

			Console.WriteLine();
			
			return _inner.SendContentAsync(content, cancellation);
		}
	}
}
