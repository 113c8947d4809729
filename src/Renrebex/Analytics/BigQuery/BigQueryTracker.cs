using System;
using SimpleJSON;

namespace Renrebex.Analytics.BigQuery {
	public interface IBigQueryEventBuilder {
		IBigQueryEventBuilder SetElapsedTime(int seconds);
		IBigQueryEventBuilder SetP1(string p1);
		IBigQueryEventBuilder SetP2(string p2);
		IBigQueryEventBuilder SetP3(int p3);
		IBigQueryEventBuilder SetP4(int p4);
		IBigQueryEventBuilder SetP5(string p5);
		IBigQueryEventBuilder SetCustomData(string customData);
		void Add();
	}

	/// <summary>
	/// Builds one event as a JSON object; Add hands it to the tracker. Parameters left unset are
	/// left out.
	/// </summary>
	public class BigQueryEventBuilder : IBigQueryEventBuilder {
		private readonly BigQueryTracker tracker;
		private readonly JSONClass json = new JSONClass();

		public BigQueryEventBuilder(BigQueryTracker tracker, string groupId, string eventId) {
			this.tracker = tracker;
			this.json["groupId"] = groupId;
			this.json["eventId"] = eventId;
			this.json["time"] = DateTime.UtcNow.ToString("o");
		}

		public IBigQueryEventBuilder SetElapsedTime(int seconds) { this.json["elapsedTime"].AsInt = seconds; return this; }
		public IBigQueryEventBuilder SetP1(string p1) { return this.SetString("p1", p1); }
		public IBigQueryEventBuilder SetP2(string p2) { return this.SetString("p2", p2); }
		public IBigQueryEventBuilder SetP3(int p3) { this.json["p3"].AsInt = p3; return this; }
		public IBigQueryEventBuilder SetP4(int p4) { this.json["p4"].AsInt = p4; return this; }
		public IBigQueryEventBuilder SetP5(string p5) { return this.SetString("p5", p5); }
		public IBigQueryEventBuilder SetCustomData(string customData) { return this.SetString("data", customData); }

		private IBigQueryEventBuilder SetString(string key, string value) {
			if (value != null) {
				this.json[key] = value;
			}
			return this;
		}

		public void Add() {
			this.tracker.Send(this.json.ToString());
		}
	}

	/// <summary>
	/// Builder of an event that is not collected: everything set on it is dropped.
	/// </summary>
	public class DummyBigQueryEventBuilder : IBigQueryEventBuilder {
		public IBigQueryEventBuilder SetElapsedTime(int seconds) { return this; }
		public IBigQueryEventBuilder SetP1(string p1) { return this; }
		public IBigQueryEventBuilder SetP2(string p2) { return this; }
		public IBigQueryEventBuilder SetP3(int p3) { return this; }
		public IBigQueryEventBuilder SetP4(int p4) { return this; }
		public IBigQueryEventBuilder SetP5(string p5) { return this; }
		public IBigQueryEventBuilder SetCustomData(string customData) { return this; }
		public void Add() { }
	}

	/// <summary>
	/// Creates analytics events and hands each added one to the uploader. Mandatory events are
	/// always collected; the others (detailed level info) only in development builds.
	/// </summary>
	public class BigQueryTracker {
		private static readonly DummyBigQueryEventBuilder Dummy = new DummyBigQueryEventBuilder();

		private readonly AnalyticsUploader uploader;

		public BigQueryTracker(AnalyticsUploader uploader) {
			this.uploader = uploader;
		}

		public IBigQueryEventBuilder CreateBuilder(string groupId, string eventId, bool mandatory = false) {
			if (!mandatory && !BuildConfig.IsDevel) {
				return Dummy;
			}
			return new BigQueryEventBuilder(this, groupId, eventId);
		}

		public void Send(string eventJson) {
			this.uploader.Upload(eventJson);
		}
	}
}
