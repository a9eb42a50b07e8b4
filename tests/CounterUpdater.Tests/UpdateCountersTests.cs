/*
 * Tests drive UpdateCounters both in process, feeding XML replies to processCounterUpdate, and as
 * a separate program, then check the file store under PerformanceCounters in the temp folder.
 * Helpers read that store back: an instance's raw value, or the type line of a counter's .def
 * file. Other helpers build counter and instance XML fragments for the replies. The expected
 * category names, instance names and types in the asserts record how replies are mapped onto
 * counters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace IXVEVO.RTR.Management.CounterUpdater.Tests
{
	// Each test has node names of its own, so that tests never meet in the counter store.
	public class UpdateCountersTests
	{
		static readonly string m_szStore = Path.Combine( Path.GetTempPath(), "PerformanceCounters" );

		// the raw value of a counter instance in the store, null when it has none
		static string value( string szCategory, string szCounter, string szInstance )
		{
			string szFile = Path.Combine( m_szStore, szCategory, szCounter, szInstance );
			// Trim drops the newline that RawValue writes after the number.
			return( File.Exists( szFile ) ? File.ReadAllText( szFile ).Trim() : null );
		}

		static string counterType( string szCategory, string szCounter )
		{
			// The .def file holds the type on its first line and the help on its second.
			return( File.ReadAllLines( Path.Combine( m_szStore, szCategory, szCounter + ".def" ) )[0] );
		}

		static string counter( string szName, string szType, string szInstances )
		{
			return( "<Counter><Name>" + szName + "</Name><Type>" + szType + "</Type><Help>h</Help>" + szInstances + "</Counter>" );
		}

		static string instance( string szName, int iValue )
		{
			return( "<CounterInstance><Name>" + szName + "</Name><Value>" + iValue + "</Value></CounterInstance>" );
		}

		// runs the built program as the README starts it, stubs/ first on PATH
		static Process start( params string[] args )
		{
			// Climbs five folders from the test output folder to the folder that holds stubs, the
			// layout this expects.
			string szRoot = Path.GetFullPath( Path.Combine( AppContext.BaseDirectory, "../../../../.." ) );
			ProcessStartInfo info = new ProcessStartInfo( "dotnet" );
			info.ArgumentList.Add( Path.Combine( AppContext.BaseDirectory, "CounterUpdater.dll" ) );
			foreach( string arg in args )
				info.ArgumentList.Add( arg );
			// ":" is the Unix PATH separator; putting stubs first makes its programs win over any
			// others of the same name.
			info.Environment["PATH"] = Path.Combine( szRoot, "stubs" ) + ":" + info.Environment["PATH"];
			info.WorkingDirectory = szRoot;
			// Input is redirected so a test can end the main loop by writing a line; output and
			// errors are redirected so they can be checked.
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			return( Process.Start( info ) );
		}

		[Fact]
		public void ReplyDefinesCategoriesCountersAndInstances()
		{
			// Expected names: group in parentheses after RTR, then category name, then "on" and
			// the node, so "RTR(G) Ctx on ucA"; a node with neither gives "RTR on ucB". "$"
			// becomes "-" and trailing spaces go, so "A$B  " is stored as "A-B".
			new UpdateCounters( "", "", 0, -1 ).processCounterUpdate( "<RTRPerformanceData>"
				+ "<RTRNode><NodeName>ucA</NodeName><GroupName>G</GroupName><RTRCounterCategory><CategoryName>Ctx</CategoryName>"
				+ counter( "Rate", "RateOfCountsPerSecond32", instance( "$SYS", 1 ) + instance( "A$B  ", 2 ) )
				+ counter( "Frac", "RawFraction", "" ) + counter( "Base", "RawBase", "" ) + "</RTRCounterCategory></RTRNode>"
				+ "<RTRNode><NodeName>ucB</NodeName><RTRCounterCategory>"
				+ counter( "Items", "NumberOfItems32", instance( "I", 3 ) ) + counter( "Odd", "Odd", "" ) + "</RTRCounterCategory></RTRNode>"
				+ "</RTRPerformanceData>" );

			Assert.Equal( "1", value( "RTR(G) Ctx on ucA", "Rate", "-SYS" ) );
			Assert.Equal( "2", value( "RTR(G) Ctx on ucA", "Rate", "A-B" ) );
			Assert.Equal( "3", value( "RTR on ucB", "Items", "I" ) );
			Assert.Equal( "RateOfCountsPerSecond32", counterType( "RTR(G) Ctx on ucA", "Rate" ) );
			Assert.Equal( "RawFraction", counterType( "RTR(G) Ctx on ucA", "Frac" ) );
			Assert.Equal( "RawBase", counterType( "RTR(G) Ctx on ucA", "Base" ) );
			Assert.Equal( "NumberOfItems32", counterType( "RTR on ucB", "Items" ) );
			// An unknown type such as "Odd" is expected to be defined as NumberOfItems32.
			Assert.Equal( "NumberOfItems32", counterType( "RTR on ucB", "Odd" ) );
		}

		[Fact]
		public void InstancesNoLongerReportedAreDropped()
		{
			string szReply = "<RTRPerformanceData><RTRNode><NodeName>ucC</NodeName><RTRCounterCategory>{0}</RTRCounterCategory></RTRNode></RTRPerformanceData>";
			UpdateCounters uc = new UpdateCounters( "", "", 0, -1 );
			uc.processCounterUpdate( string.Format( szReply, counter( "N", "NumberOfItems32", instance( "I1", 1 ) + instance( "I2", 2 ) + instance( "I3", 3 ) ) ) );
			Assert.Equal( "1", value( "RTR on ucC", "N", "I1" ) );

			// The second reply names only I2, so I1 and I3 must lose their files and I2 must hold
			// 5.
			uc.processCounterUpdate( string.Format( szReply, counter( "N", "NumberOfItems32", instance( "I2", 5 ) ) ) );
			Assert.Null( value( "RTR on ucC", "N", "I1" ) );
			Assert.Null( value( "RTR on ucC", "N", "I3" ) );
			Assert.Equal( "5", value( "RTR on ucC", "N", "I2" ) );
		}

		[Fact]
		public void MalformedReplyIsReported()
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			// The parse error is expected to be printed, not thrown, so Console output is captured
			// and restored in finally.
			Console.SetOut( output );
			try
			{
				new UpdateCounters( "", "", 0, -1 ).processCounterUpdate( "<RTRPerformanceData><RTRNode><NodeName>ucD</NodeName><RTRCounterCategory>" );
			}
			finally
			{
				Console.SetOut( console );
			}
			Assert.Contains( "XmlException", output.ToString() );
			// A reply that fails to parse must leave no category for its node.
			Assert.False( Directory.Exists( Path.Combine( m_szStore, "RTR on ucD" ) ) );
		}

		[Fact]
		public async Task MainLoopUpdatesRegistersAndEndsOnInput()
		{
			string szFile = Path.GetTempFileName();
			File.WriteAllText( szFile, "<RTRCounterCategory>" + counter( "N", "NumberOfItems32", instance( "I", 7 ) ) + "</RTRCounterCategory>" );
			Process updater = start( "-c", szFile, "-i", "100", "-t", "4", "upA", "upB" );
			// Errors are read concurrently so a full error pipe cannot stall the program while
			// output is read line by line.
			Task<string> errors = updater.StandardError.ReadToEndAsync();
			// a program that never completes its passes is ended, so that the test fails
			_ = Task.Delay( 30000 ).ContinueWith( task => updater.Kill() );

			// end it after two passes, each of which updates the store with both nodes
			string szOutput = "";
			for( int iPasses = 0; iPasses < 2; )
			{
				string szLine = updater.StandardOutput.ReadLine();
				if( szLine.StartsWith( "Update complete" ) )
					iPasses++;
				szOutput += szLine + "\n";
			}
			// One line on input ends the program, which must then exit with code 0.
			updater.StandardInput.WriteLine();
			Assert.True( updater.WaitForExit( 10000 ) );
			File.Delete( szFile );

			Assert.Equal( 0, updater.ExitCode );
			Assert.Equal( "7", value( "RTR on upA", "N", "I" ) );
			Assert.Equal( "7", value( "RTR on upB", "N", "I" ) );
			// Each pass prints category, counter, instance and value joined by backslashes.
			Assert.Contains( @"RTR on upA\N\I\7", szOutput );
			Assert.Contains( @"RTR on upB\N\I\7", szOutput );
			string szErrors = await errors;
			// Over two passes the registration line must appear exactly once, naming both targets.
			Assert.Single( szErrors.Split( '\n' ), line => line.Contains( "registered" ) );
			Assert.Contains( "registered with targets upA,upB", szErrors );
		}

		[Theory]
		[InlineData( "-h" )]
		[InlineData( "-c" )]
		public void HelpIsShownAndRtrNeverRun( string szOption )
		{
			Process updater = start( szOption );
			string szOutput = updater.StandardOutput.ReadToEnd();
			Assert.True( updater.WaitForExit( 10000 ) );

			Assert.Equal( 0, updater.ExitCode );
			Assert.Contains( "Usage:", szOutput );
			// "-c" without a file must show usage like "-h", and nothing may be registered.
			Assert.DoesNotContain( "registered", updater.StandardError.ReadToEnd() );
		}
	}
}
