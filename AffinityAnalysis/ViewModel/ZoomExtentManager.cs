/*
 * Reacts to changes of the context's current merge set and current analysis by opening and at once
 * disposing a task context on the zoom-extent postponer; whatever that start and dispose pair sets
 * off is decided by the postponer.
 */
using System;
using BrinoZo;
using LanveRo.Model;
using System.Windows;
using AffinityAnalysis.Framework;

namespace AffinityAnalysis.ViewModel
{
	/// <summary>
	/// SrsFctZoomExtents - [U2100-SRS-003]
	/// </summary>
	/// SrsClsZoomExtents
	public class ZoomExtentManager
	{
		private ApplicationContext _context;
		private ITaskPosponerUser _zoomExtentPostponerContext;

		public ZoomExtentManager(ApplicationContext context, ITaskPosponerUser zoomExtentPostponerContext)
		{
			_context = context;
			_zoomExtentPostponerContext = zoomExtentPostponerContext;

			_context.CurrentMergeSetChanged += new EventHandler(CurrentSelectedItemChanged);
			_context.CurrentAnalysisChanged += new EventHandler(CurrentSelectedItemChanged);
		}

		private void CurrentSelectedItemChanged(object sender, EventArgs e)
		{
			using (_zoomExtentPostponerContext.StartTaskContext())
			{
			}
		}
	}
}
