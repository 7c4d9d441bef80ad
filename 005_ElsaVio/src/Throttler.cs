/*
 * Limits callers to a set number of operations per time window: CheckThrottle records each call's
 * time in a queue, drops times older than the window, and blocks when too many remain.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ElsaVio {
	public class Throttler {
		public Throttler(int maxOperationCount, TimeSpan timeSpan) {
			OperationTimes = new Queue<DateTime>(maxOperationCount + 1);
			MaxOperationCount = maxOperationCount;
			TimeSpan = timeSpan;
		}

		public void CheckThrottle() {
			var currentOperationTime = DateTime.Now;
			var earliestTime = currentOperationTime - TimeSpan;
			while (OperationTimes.Count > 0 && OperationTimes.Peek() < earliestTime)
				OperationTimes.Dequeue();
			OperationTimes.Enqueue(currentOperationTime);
			// Example: with max 3 per 1s and earlier calls at 0.0s, 0.1s and 0.2s, a call at 0.4s
			// sleeps 0.6s.
			if (OperationTimes.Count > MaxOperationCount)
				Thread.Sleep((int)(OperationTimes.Peek() + TimeSpan - currentOperationTime).TotalMilliseconds);
		}

		protected Queue<DateTime> OperationTimes { get; set; }

		protected int MaxOperationCount { get; set; }
		protected TimeSpan TimeSpan { get; set; }
	}
}
