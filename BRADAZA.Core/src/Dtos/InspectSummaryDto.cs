/*
 * Holds a threat summary: a total hit count and a trend chart. The constructor pre-fills the chart
 * with zero-valued points for the last six days and today, in time order.
 */
using BRADAZA.Core.Consts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BRADAZA.Core.Dtos
{
    [Serializable]
    public class InspectSummaryDto
    {
        /// <summary>
        /// Has no JsonProperty attribute, so Newtonsoft binds it by the property name itself.
        /// </summary>
        public string Codev2 { get; set; }

        [JsonProperty("total_hits")]
        public int TotalHits { get; set; }

        [JsonProperty("event_trend_chart")]
        public List<EventTrend> EventTrendChart { get; set; }

        public InspectSummaryDto()
        {
            EventTrendChart = new List<EventTrend>();
            // For each of the six previous days, oldest first, adds one point per entry of
            // THREAT_CHART_TIME_POINT, at midnight plus that many hours. For example, i=6 with a
            // point of 8 gives 08:00 six days ago.
            for (int i = 6; i >= 1; i--)
            {
                foreach (var timePoint in AppConsts.THREAT_CHART_TIME_POINT)
                {
                    EventTrendChart.Add(new EventTrend() { Value = 0, DateTime = DateTime.Now.AddDays(-1 * i).Date.AddHours(timePoint) });
                }
            }

            // For today, only points whose hour has already been reached are added. At 10:30, a
            // point of 9 is kept and a point of 12 is left out.
            var hourNow = DateTime.Now.Hour;
            foreach (var timePoint in AppConsts.THREAT_CHART_TIME_POINT)
            {
                if (hourNow >= timePoint)
                {
                    EventTrendChart.Add(new EventTrend() { Value = 0, DateTime = DateTime.Now.Date.AddHours(timePoint) });
                }
            }
        }
    }

    [Serializable]
    public class EventTrend
    {
        [JsonProperty("datetime")]
        public DateTime DateTime { get; set; }

        [JsonProperty("value")]
        public int Value { get; set; }

        /// <summary>
        /// Formats the point as its date in DATE_TIME_FORMAT_HOURS, a colon, then the value.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1}", DateTime.ToString(AppConsts.DATE_TIME_FORMAT_HOURS), Value);
        }
    }
}
