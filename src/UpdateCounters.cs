using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Xml;

namespace IXVEVO.RTR.Management.CounterUpdater
{
	public partial class UpdateCounters 
	{
		private CoData				m_data;
		private	int					m_sleep_ms;
		private string				m_mon_cmd_line;
		private long				m_cycleCount;
		private DateTime			m_timeLastRegUpdate;
		private TimeSpan			m_RegUpdateInterval;
		private string				m_reg_cmd_line;
		private bool				m_continue;

		// set the tracing level
		TraceSwitch m_traceSwitch = new TraceSwitch( "CounterUpdate", "top level service object" );

		public UpdateCounters( string szRtrExportCommandLine, string szRtrCounterRegCommandLine, int sleep_ms, int iTraceLevel )
		{
			// the root of the counter tree, holding the counter categories
			m_data = new CoData( "RTR" );
			m_mon_cmd_line = szRtrExportCommandLine;
			m_reg_cmd_line = szRtrCounterRegCommandLine;
			m_sleep_ms = sleep_ms;
			// renew the registration with the target nodes once a minute
			m_RegUpdateInterval = new TimeSpan( 0, 1, 0 );
			// -1 means no trace level was given
			if( iTraceLevel != -1 )
				m_traceSwitch.Level = (TraceLevel)iTraceLevel;
		}

		private static void displayHelp()
		{
			Console.WriteLine( "" );
			Console.WriteLine( "RTR Performance Counter Updater V0.1" );
			Console.WriteLine( "" );
			Console.WriteLine( "Usage: [-h] [-c counter-file-name] [-i interval-ms] [-t level] [node1 node2...]" );
			Console.WriteLine( "" );
			Console.WriteLine( " -h\t\tthis help message." );
			Console.WriteLine( " -c\t\ta counter collection definition file (default PerfCtr.ctr)." );
			Console.WriteLine( " -i\t\twait interval in ms after each sampling, defaulting to 500 ms." );
			Console.WriteLine( " -t\t\ttrace level in the range 0 (off, default) - 4 (verbose)." );
			Console.WriteLine( " [node1...]\tis the target node list, defaulting to the local node." );
		}

		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// Get some data and update the counter tree
		public void processCounterUpdate( string updateXml )
		{
			XmlNodeList nodeList;
			XmlDocument counters = new XmlDocument();
			// No resolver, so DTDs and external entities in the reply are never fetched.
			counters.XmlResolver = null;
			
			try
			{
				// load the document
				counters.LoadXml( updateXml );
				
				// process nodes one by one
				XmlElement contextElement = counters.DocumentElement;
				// Absolute path from the document root; a reply with another root element yields
				// an empty list and no error.
				nodeList = contextElement.SelectNodes( "/RTRPerformanceData/RTRNode" );
			}
			catch( XmlException xmlE )
			{
				// Only XML parse errors are caught; a missing mandatory element later throws past
				// this method.
				recordError( xmlE + " processing: " + updateXml );
				return;
			}
			
			// process all RTRNodes
			foreach( XmlNode rtrNode in nodeList )
				processRtrNode( rtrNode );
		}

		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// Process an RTRNode
		private void processRtrNode( XmlNode rtrNode )
		{
			string nodeName;
			string groupName;
			string szGroupInclude;

			// mandatory node name
			nodeName = rtrNode.SelectSingleNode( "NodeName" ).InnerText;

			// optional group name
			XmlNode groupNode = rtrNode.SelectSingleNode( "GroupName" );
			// An absent GroupName is treated like an empty one.
			groupName = ( groupNode != null ) ? groupNode.InnerText : "";
			if( groupName.Length != 0 )
				szGroupInclude = " in group " + groupName;
			else
				szGroupInclude = "";

			XmlNodeList categoryList = rtrNode.SelectNodes( "RTRCounterCategory" );
			
			// process all categories on this node
			foreach( XmlNode category in categoryList )
				processRtrCategory( nodeName, groupName, category );
		}

		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// Create a new category
		private void newCategory( string counterCategoryName, XmlNodeList counterMetaList )
		{
			CounterCreationDataCollection counterMetaCollection = new CounterCreationDataCollection();
			recordTrace( "Creating counter definition collection '" + counterCategoryName + "'", TraceLevel.Info );
			
			// extract definitions from meta data
			foreach( XmlNode counterMeta in counterMetaList )
				addCounterDefinition( counterMetaCollection, counterMeta );
			
			// delete a current counter category, if any
			if( PerformanceCounterCategory.Exists( counterCategoryName ) )
				PerformanceCounterCategory.Delete( counterCategoryName );
			
			// create the counter category 
			PerformanceCounterCategory.Create( counterCategoryName, "To do: real category help", counterMetaCollection );
		}

		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// Process a category
		private void processRtrCategory( string rtrNodeName, string rtrGroupName, XmlNode rtrCategoryNode )
		{
			CoData catData;

			// node mandatory - category optional
			XmlNode categoryNameNode = rtrCategoryNode.SelectSingleNode( "CategoryName" );
			string categoryName = ( categoryNameNode != null ) ? categoryNameNode.InnerText : "";

			// set up a group include
			String outGroup;
			if( rtrGroupName.Length == 0 )
				outGroup = " ";
			else
				outGroup = "(" + rtrGroupName + ") ";

			// set the counter category name
			string hostCounterCategoryName = "RTR" + outGroup + categoryName;
			if( categoryName.Length != 0 )
				hostCounterCategoryName += " ";
			hostCounterCategoryName = hostCounterCategoryName + "on " + rtrNodeName;

			// The same Counter list feeds both category creation and value updates, so definitions
			// and values must match by name.
			XmlNodeList counterMetaList = rtrCategoryNode.SelectNodes( "Counter" );

			// check whether category already exists
			catData = m_data.getMember( hostCounterCategoryName );
			// Only the first reply for a category name defines it; counters added to that category
			// later are not in its definition, and writing to them will fail.
			if( catData == null )
			{
				// add the node to the controller's tree
				catData = new CoData( hostCounterCategoryName );
				// Added to the tree before creation, so if creation throws the entry stays and the
				// category is never retried.
				m_data.addMember( catData );
				
				// create and register a new counter category
				newCategory( hostCounterCategoryName, counterMetaList );
			}

			// process all counters
			foreach( XmlNode counterMeta in counterMetaList )
				processRtrCounter( counterMeta, catData );
		}

		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// Process a counter within a counter category
		//
		// The meta data of a counter matches the type and may contain multiple instances.
		// If the meta data does not contain any instance fields, the counter must not have instances.
		// We enforce that a counter always has an instance insofar as we always add an empty instance
		// name if need be.
		private void processRtrCounter( XmlNode counterMeta, CoData catData )
		{
			string szCounterName = counterMeta.SelectSingleNode( "Name" ).InnerText;
			CoData ctrData;
			
			ctrData = catData.getMember( szCounterName );
			if( ctrData == null )
			{
				// find counter by name - add one if it is not there yet
				ctrData = new CoData( szCounterName );

				catData.addMember( ctrData );
			}

			// provide instance names from counter instance info
			makeInstancesStale( ctrData );
			XmlNodeList counterInstanceList = counterMeta.SelectNodes( "CounterInstance" );
			foreach( XmlNode counterInstanceNode in counterInstanceList )
				provideCounterInstance( counterInstanceNode, catData.Name, szCounterName, ctrData );

			dropStaleInstances( ctrData );
		}

		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// retrieve the counter definition data from the metadata and add to the counter collection
		private void addCounterDefinition( CounterCreationDataCollection collection, XmlNode counterMeta )
		{
			CounterCreationData counter = new CounterCreationData();

			// Name, Type and Help are mandatory; a missing one throws NullReferenceException.
			string szCounterName = counterMeta.SelectSingleNode( "Name" ).InnerText;
			string szCounterType = counterMeta.SelectSingleNode( "Type" ).InnerText;
			PerformanceCounterType ctype;

			// process counter type definition (could be a string or int
			// performance counter types are defined in System::Diagnostics::PerformanceCounterType
			// and in ntddperfctr.h
			if( szCounterType.Equals( "RateOfCountsPerSecond32" ) )
				ctype = PerformanceCounterType.RateOfCountsPerSecond32;
			else if( szCounterType.Equals( "NumberOfItems32" ) )
				ctype = PerformanceCounterType.NumberOfItems32;
			else if( szCounterType.Equals( "RawBase" ) )
				ctype = PerformanceCounterType.RawBase;
			else if( szCounterType.Equals( "RawFraction" ) )
				ctype = PerformanceCounterType.RawFraction;
			else
				ctype = PerformanceCounterType.NumberOfItems32;

			counter.CounterName = szCounterName;
			counter.CounterHelp = counterMeta.SelectSingleNode( "Help" ).InnerText;
			counter.CounterType = ctype;
			collection.Add( counter );
		}
		
		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// Set the counter instance data and retrieve the performance object
		// to update counter instance if need be
		private void provideCounterInstance( XmlNode counterInstanceNode, string categoryName, string counterName, CoData ctrData )
		{
			PerformanceCounter ctr;
			CoInstanceData data;
			string svalue;
			string instanceName;

			instanceName = counterInstanceNode.SelectSingleNode( "Name" ).InnerText;
			// replace any "$" by "-"
			if( instanceName.IndexOf( "$" ) >= 0 )
				instanceName = instanceName.Replace( "$", "-" );
			// trim trailing whitespace
			instanceName = instanceName.TrimEnd( null );
			
			// check whether it is there
			data = (CoInstanceData)ctrData.getMember( instanceName );
			if( data == null )
			{
				// save off the counter instance
				data = new CoInstanceData( instanceName );

				// this will create a performance counter instance if need be
				ctr = new PerformanceCounter( categoryName, counterName, instanceName, false );				
				data.ctr = ctr;
				ctrData.addMember( data );
			}
			else
				// use the existing counter instance, where a counter may have multiple instances
				ctr = data.ctr;

			// note that we actually updated the counter instance, set true in every update loop
			data.bUpdatedThisPass = true;

			// finally set the value
			svalue = counterInstanceNode.SelectSingleNode( "Value" ).InnerText;

			// feed the raw counter - use CounterValueString = svalue for converted values
			ctr.RawValue = Int64.Parse( svalue );

			// for testing only
			recordTrace( categoryName + @"\" + counterName + @"\" + instanceName + @"\" + svalue, TraceLevel.Verbose );
		}

		//----------------------------------------------------------------
		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// the main loop 
		public void mainLoop()
		{
			// define where we check the clock
			DateTime dt_pass = DateTime.Now;
			DateTime dt_pass_now;
			TimeSpan dt_diff;

			// control main counter update loop
			m_continue = true;
			Thread inputReader = startInputReadThread();

			// process events continuously until he reader thread tells us to end
			while( m_continue == true )
			{
				// measure
				dt_pass_now = DateTime.Now;
				// First pass reports a near-zero elapsed time since dt_pass starts at the current
				// time.
				dt_diff = dt_pass_now - dt_pass;
				dt_pass = dt_pass_now;

				// this is the update loop for the z16k counter service
				processCounterUpdate( nextUpdateXml() );

				recordTrace( "Update complete, elapsed time " + dt_diff, TraceLevel.Info );
			
				// renew our registrations with target nodes
				renewTargetRegistration( dt_pass_now );

				// get some stats
				m_cycleCount++;

				// wait until next cycle
				Thread.Sleep( m_sleep_ms );
			}

			// The reader thread has already ended, since only its keypress clears m_continue.
			inputReader.Join( );
		}

		public string nextUpdateXml() 
		{ 
			return( getRtrChildOutput( m_mon_cmd_line ) );
		}

		//----------------------------------------------------------------
		//----------------------------------------------------------------
		//----------------------------------------------------------------
		// this is the main entry point of the counter updater
		static void Main( string[] args )
		{
			// transform command line into command line for rtr monitor counters
			string szRtrExportCommandLine;
			string szRtrCounterRegCommandLine;
			int sleep_ms;
			int iTraceLevel;
		
			processCommandLine( args, out szRtrExportCommandLine, out szRtrCounterRegCommandLine, out sleep_ms, out iTraceLevel );
			// Empty only when help was shown or an option lacked its value.
			if( szRtrExportCommandLine.Length == 0 )
				return;

			// create an update object
			UpdateCounters uc = new UpdateCounters( szRtrExportCommandLine, szRtrCounterRegCommandLine, sleep_ms, iTraceLevel );
			uc.mainLoop();
		}


		private void recordError( string szErrorDescription )
		{
			// just use Error File for now
			Console.WriteLine( szErrorDescription );
		}

		private void recordTrace( string szTraceString, TraceLevel messageLevel )
		{
			if( m_traceSwitch.Level >= messageLevel )
				Console.WriteLine( szTraceString );
		}
		
		static private void processCommandLine( String[] args, out String szRtrExportCommandLine, out String szRtrCounterRegCommandLine, out int iSleepms, out int iTraceLevel )
		{
			String szTargets = "";
			String szCounterFile = "PerfCtr.ctr";
			String szSleepms = "500";
			int iArg;
			int numTargets = 0;
			
			szRtrExportCommandLine = "";
			szRtrCounterRegCommandLine = "";
			iSleepms = 0;
			// -1 means no trace level was given.
			iTraceLevel = -1;
		
			for( iArg = 0; iArg < args.Length; iArg++ )
			{               
				// stop any way for comments passed on cmd line
				if( args[iArg].StartsWith( "!" ) ) 
					break;

				// here we also allow rtr "# <comment>"
				if( args[iArg].StartsWith( "#" ) )
					break;

				if( args[iArg] == "-h" )
				{
					displayHelp();
					return;
				}	
				else if( args[iArg] == "-c" )
				{ 
					// set counter file name
					if( ++iArg == args.Length )
					{
						displayHelp();
						return;
					}

					szCounterFile = args[iArg];
				}
				else if( args[iArg] == "-i" )
				{ 
					// set the sleep interval in ms
					if( ++iArg == args.Length )
					{
						displayHelp();
						return;
					}

					szSleepms = args[iArg];
				}
				else if( args[iArg] == "-t" )
				{ 
					// set the trace level
					if( ++iArg == args.Length )
					{
						displayHelp();
						return;
					}

					// A non-numeric level throws here, before anything is started.
					iTraceLevel = Int32.Parse( args[iArg] );
				}
				else
				{
					// any other tokens are considered target nodes
					// separated by comma ["," | \9 | \n]+
					if( numTargets++ != 0 )
						szTargets += ",";
					szTargets += args[iArg];
				}
			}

			// With no targets, only the local machine is used.
			if( szTargets.Length == 0 )
				szTargets = System.Environment.MachineName;

			// set the sleep interval parameter
			iSleepms = Int32.Parse( szSleepms );

			// export accesses the counter collection string for readonly
			szRtrExportCommandLine = "export counters " + szCounterFile + "/node=(";
			szRtrCounterRegCommandLine = "register counter /collection=" + szCounterFile;
			szRtrCounterRegCommandLine = szRtrCounterRegCommandLine + "/Counter_host=" + System.Environment.MachineName;
			
			szRtrCounterRegCommandLine = szRtrCounterRegCommandLine + "/Targets=(";
			szTargets += ")";
			szRtrExportCommandLine = szRtrExportCommandLine + szTargets;
			// Example: "register counter
			// /collection=PerfCtr.ctr/Counter_host=H/Targets=(H)/node=(H)".
			szRtrCounterRegCommandLine = szRtrCounterRegCommandLine + szTargets + "/node=(" + szTargets;
		}
		
		private void renewTargetRegistration( DateTime time_now )
		{
			TimeSpan diff = time_now - m_timeLastRegUpdate;
			// Strictly greater, so a renewal happens only once a full interval has passed.
			if( diff > m_RegUpdateInterval )
			{
				// The registration output is read to the end, so the child's output pipe cannot
				// fill up.
				getRtrChildOutput( m_reg_cmd_line );
				m_timeLastRegUpdate = time_now;
			}
		}	

		/// <summary>
		/// Execute rtr program and return its XML output
		/// </summary>
		/// <param name="pszCommandLine">tool command-line</param>
		/// <returns>Returns XML</returns>
		internal string getRtrChildOutput( String pszCommandLine )
		{
			ProcessStartInfo prstarti = new ProcessStartInfo( "rtr", pszCommandLine );
			prstarti.RedirectStandardOutput =true;
			// Pseudo redirection - hide the window not visible
			prstarti.CreateNoWindow = true;
			// UseShellExecute must be false for output redirection to be allowed.
			prstarti.UseShellExecute = false;
			// Create process and start process
			Process prst = new Process();
			prst.StartInfo = prstarti;
			prst.Start();
			// Read result from Standard Output
			StreamReader srOut = prst.StandardOutput;
			// Blocks until the child closes its output; a child that never exits stalls the main
			// loop.
			String sRstOut = srOut.ReadToEnd();
			// wait for the child to end and release its handles
			prst.WaitForExit();
			srOut.Close();
			prst.Close();

			return( sRstOut );
		}

		// do a trivial attempt at terminating the loop
		private void waitStdin()
		{
			// Any single character, or end of input, ends the loop after the current pass.
			Console.In.Read();
			m_continue = false;
		}

		private Thread startInputReadThread()
		{
			Thread readerThread = new Thread( this.waitStdin ); 
			
			// Start execution of Thread.
			readerThread.Start();

			// Name the thread.
			readerThread.Name = "readStdin";
			return( readerThread );
		}

		private void makeInstancesStale( CoData ctrData )
		{
			// Every child here is cast to CoInstanceData; another type would throw
			// InvalidCastException.
			foreach( CoInstanceData data in ctrData.m_CategoryData )
				data.bUpdatedThisPass = false;
		}

		private void dropStaleInstances( CoData ctrData )
		{
			bool bSweepPass = true;
			while( bSweepPass == true )
			{
				bool bUpdate = false;
				// The foreach restarts after each removal because changing the list during
				// enumeration would throw.
				foreach( CoInstanceData data in ctrData.m_CategoryData )
				{
					if( !data.bUpdatedThisPass )
					{
						recordTrace( "Dropping stale instance '" + data.Name + "'", TraceLevel.Info );
						data.ctr.RemoveInstance( );
						ctrData.m_CategoryData.Remove( data );
						bUpdate = true;
						break;
					}
				}
				if( !bUpdate )
					bSweepPass = false;
			}
		}
	}
}
