// Stand-in for the Windows performance counters, a host that isn't here. It keeps what the counter
// updater writes in plain text files under PerformanceCounters in the system's temp folder: a folder
// for each category; in it a folder for each counter, with the counter's type and help in the file
// <counter>.def beside it; in the counter's folder a file for each instance that holds its raw value.
using System;
using System.Collections;
using System.IO;

namespace System.Diagnostics
{
	public enum PerformanceCounterType
	{
		NumberOfItems32,
		RateOfCountsPerSecond32,
		RawFraction,
		RawBase
	}

	public class CounterCreationData
	{
		public string CounterName;
		public string CounterHelp;
		public PerformanceCounterType CounterType;
	}

	public class CounterCreationDataCollection
	{
		internal ArrayList m_counters = new ArrayList();

		public void Add( CounterCreationData counter )
		{
			m_counters.Add( counter );
		}
	}

	public static class PerformanceCounterCategory
	{
		internal static readonly string m_szStore = Path.Combine( Path.GetTempPath(), "PerformanceCounters" );

		public static bool Exists( string categoryName )
		{
			return( Directory.Exists( Path.Combine( m_szStore, categoryName ) ) );
		}

		public static void Delete( string categoryName )
		{
			Directory.Delete( Path.Combine( m_szStore, categoryName ), true );
		}

		public static void Create( string categoryName, string categoryHelp, CounterCreationDataCollection counterData )
		{
			string szCategory = Path.Combine( m_szStore, categoryName );
			Directory.CreateDirectory( szCategory );
			foreach( CounterCreationData counter in counterData.m_counters )
			{
				Directory.CreateDirectory( Path.Combine( szCategory, counter.CounterName ) );
				File.WriteAllText( Path.Combine( szCategory, counter.CounterName + ".def" ), counter.CounterType + "\n" + counter.CounterHelp + "\n" );
			}
		}
	}

	public class PerformanceCounter
	{
		private string m_szInstanceFile;

		public PerformanceCounter( string categoryName, string counterName, string instanceName, bool readOnly )
		{
			string szCounter = Path.Combine( PerformanceCounterCategory.m_szStore, categoryName, counterName );
			// as on Windows, a counter that no category defines can't be opened
			if( !File.Exists( szCounter + ".def" ) )
				throw new InvalidOperationException( "Counter '" + counterName + "' is not defined in category '" + categoryName + "'." );
			m_szInstanceFile = Path.Combine( szCounter, instanceName );
		}

		public long RawValue
		{
			set { File.WriteAllText( m_szInstanceFile, value + "\n" ); }
		}

		public void RemoveInstance()
		{
			File.Delete( m_szInstanceFile );
		}
	}
}
