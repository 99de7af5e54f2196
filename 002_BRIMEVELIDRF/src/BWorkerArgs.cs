/*
 * Bundles a document, one divided binary, a page index, processor objects, a page list and a
 * binary processor into one object, so they travel together as a single argument.
 */
using System;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
	public class BWorkerArgs
	{
		public TIDRF IDRF;
		public DividedBinary Binary;
		public Int32 PageIndex;
		public MutexProcessors Processor;
		public List<TPage> Pages;
		public IDRFBinaryProcessor BP;

		public BWorkerArgs(TIDRF idrf, DividedBinary db, Int32 pageindex, MutexProcessors processors, List<TPage> Pages, IDRFBinaryProcessor BP)
		{
			IDRF = idrf;
			Binary = db;
			PageIndex = pageindex;
			Processor = processors;
			this.Pages = Pages;
			this.BP = BP;
		}
	}
}
