/*
 * TimeLog starts a HighResolutionTimer when constructed and stamps each logged event with
 * hrt.MSSinceStart. It serializes the entries as "time,id|" pairs in the order they were logged.
 */
using System.Collections;
using System.Text;

namespace QuadaNia
{
	#region TimeLog, Local class
	public class TimeLog
	{
		private ArrayList LogList;
		private HighResolutionTimer hrt = new HighResolutionTimer();

		public TimeLog()
		{
			LogList		= new ArrayList();
			hrt.Start();
		}

		public string LogListToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach ( EventItem ei in LogList )
			{
				// Two events, eSTARTED at 3 and eCONNECTED at 420, give "3,11|420,8|".
				sb.AppendFormat("{0},{1}|", ei._Time.ToString(), (int)ei._EventID);
			}
			return sb.ToString();
		}

		public void LogThisAction( eventID evid )
		{
			LogList.Add( new EventItem( evid, hrt ) );
		}
	}

	public class EventItem
	{
		public long	_Time;
		public eventID		_EventID;

		public EventItem( eventID evid, HighResolutionTimer hrt )
		{
			_EventID	= evid;
			_Time		= hrt.MSSinceStart();
		}
	}
	#endregion
}
