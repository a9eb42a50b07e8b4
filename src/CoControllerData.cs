using System;
using System.Collections;
using System.Diagnostics;

namespace IXVEVO.RTR.Management.CounterUpdater
{
	// this represents a rtr counter category for a rtr node, eg PerfContext
	// or a counter or a counter instance
	// data contains an array list of CoData
	// name is the counter category name or the counter name or instance name
	internal class CoData
	{
		
		/// <summary>
		/// Holds child nodes of any kind: categories under the root, counters under a category,
		/// CoInstanceData under a counter.
		/// </summary>
		public ArrayList m_CategoryData;
		public String Name;
		
		public CoData() { 	}

		public CoData( String name )
		{
			m_CategoryData = new ArrayList();
			Name = name;
		}
		
		/// <summary>
		/// Linear search by exact, case-sensitive name; returns null when absent or when the list
		/// is empty.
		/// </summary>
		public CoData getMember( String categoryName )
		{
			foreach( CoData data in m_CategoryData )
				if( data.Name == categoryName )
					return data;
			return( null );
		}

		public void addMember( object cat )
		{
			m_CategoryData.Add( cat );
		}
	}


	internal class CoInstanceData : CoData
	{
		public bool bUpdatedThisPass;
		public PerformanceCounter ctr;
		
		/// <summary>
		/// Leaves m_CategoryData null, so getMember or addMember on an instance would throw.
		/// </summary>
		public CoInstanceData( String name ) { Name = name; }
	}


}
