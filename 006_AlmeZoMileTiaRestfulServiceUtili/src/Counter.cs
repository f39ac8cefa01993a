/*
 * Counts finished items toward a fixed threshold and, when the running total first reaches it,
 * reports success and failure tallies once through a ServiceCallback. OrangeService and
 * RDnsService each create one per query with the log count as threshold and call one increment per
 * log, often from different threads.
 */
using System;
using System.Threading;
using log4net;
using System.Reflection;
namespace AlmeZo.MileTia.RestfulServiceUtility
{
	public class Counter<T>
		where T:TaggableLog
	{
		private int counter_;
		private int threshold_;
		private int successCount_;
		private int failureCount_;
		private Mutex mut_ = new Mutex();
		/// <summary>
		/// Set under the mutex by the first FireCallback, so later calls skip the report and
		/// increments past the threshold never send a second one.
		/// </summary>
		private bool callbacked_;
		private ServiceCallback<T> cb_;
		private QueryResult result_ = new QueryResult();
		private string label_= string.Empty;

		private static readonly ILog m_log = LogManager.GetLogger(typeof(Counter<T>));

		public Counter (int threshold, ServiceCallback<T> cb)
		{
			this.threshold_ = threshold;
			this.cb_ = cb;
		}
		public Counter (int threshold, ServiceCallback<T> cb, string label)
		{
			this.threshold_ = threshold;
			this.cb_ = cb;
			this.label_ = label;
		}

		public void IncrementSuccess ()
		{
			Interlocked.Increment (ref this.successCount_);
			Interlocked.Increment (ref this.counter_);
			m_log.DebugFormat ("{0}: ({3}), counter({1}), threshold({2})", MethodBase.GetCurrentMethod ().Name, this.counter_.ToString (), this.threshold_.ToString (), this.label_);
			// Uses >= rather than ==, so any thread that sees the count at or past the threshold
			// may call FireCallback; the flag there keeps it to a single report.
			if (this.counter_ >= this.threshold_)
				FireCallback ();
		}

		public void IncrementFailure ()
		{
			Interlocked.Increment (ref this.failureCount_);
			Interlocked.Increment (ref this.counter_);
			m_log.DebugFormat ("{0}: ({3}), counter({1}), threshold({2})", MethodBase.GetCurrentMethod ().Name, this.counter_.ToString (), this.threshold_.ToString (), this.label_);
			if (this.counter_ >= this.threshold_)
				FireCallback ();
		}

		private void FireCallback ()
		{
			try {
				this.mut_.WaitOne ();
				if (!this.callbacked_) {		
					this.callbacked_ = true;
					// ProcessedCount is the threshold, not the live counter. With threshold 3, two
					// successes and one failure, the report is Count 3, Success 2, Fail 1.
					result_.ProcessedCount = threshold_;
					result_.ProcessedFail = failureCount_;
					result_.ProcessedSuccess = successCount_;
					m_log.DebugFormat ("{0}: ({4}), Total({1}), Success({2}), Failed({3})", MethodBase.GetCurrentMethod ().Name, result_.ProcessedCount.ToString (), result_.ProcessedSuccess.ToString (), result_.ProcessedFail.ToString (), this.label_);
					this.cb_.done (result_);	
				}
			} catch (Exception e) {
				m_log.ErrorFormat ("{0}: Callback throws unexpected Exception: ({2}), ({1})", MethodBase.GetCurrentMethod ().Name, e.Message, this.label_);
			} finally {
				this.mut_.ReleaseMutex ();
			}
		}
	}
}
