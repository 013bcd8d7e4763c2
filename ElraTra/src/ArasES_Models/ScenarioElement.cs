/*
 * Holds one crawler's schedule and state. TaskManager passes iPeriod to IsTimeToStart, puts
 * iPaging and iThreads into the run data, parses sParameters and builds the crawler type from
 * sAssemblyName and sRuntimeName; a non-empty sNextAction is obeyed as a command.
 */
using System;

namespace ArasES_Models
{
	/// <summary>
	/// An active crawler of this agent with its state in Innovator.
	/// </summary>
	public class ScenarioElement
	{
		public string Id { get; set; }
		public string sRuntimeName { get; set; }
		public string sAssemblyName { get; set; }
		public int iPeriod { get; set; }
		public int iThreads { get; set; }
		public int iPaging { get; set; }
		public string sParameters { get; set; }
		public string sCurrentAction { get; set; }
		public string sNextAction { get; set; }
		public string sErrors { get; set; }
		public int iCurrentlyProcessed { get; set; }
		public int iTotalToProcess { get; set; }
		public bool bIsIterationFinished { get; set; }
		public DateTime? dtStartTime { get; set; }
		public DateTime? dtEndTime { get; set; }
	}
}
