/*
 * Records one train's day with Today and reads back the rows that Today.Write puts under td.tr in
 * JsonOut output.
 */
using System.IO;
using Briritor.LiveMap;
using Model;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace VoiceRadio.Tests
{
    [Collection("Live map")]
    public class TodayTests
    {
        private static JArray Written(Ids ids)
        {
            var j = new JsonOut();
            j.Obj();
            Today.Write(j, ids);
            j.EndObj();
            return (JArray)JObject.Parse(j.ToString())["td"]["tr"];
        }

        [Fact]
        public void ATrainsRunAndArrivalAreTalliedForTheDay()
        {
            LiveMapMod.Directory = Directory.CreateTempSubdirectory().FullName;
            var lead = new GameObject("lead").AddComponent<BaseLocomotive>();
            lead.id = "L1";
            lead.DisplayName = "BN 12";
            var ids = new Ids();

            Today.Begin(3, "Test Road", 0f);
            Today.SeeTrain(lead, Vector3.zero);
            // The move from the origin to (30, 0, 40) is 50 m, the distance that appears in the
            // row.
            Assert.Equal(new Vector3(30, 0, 40), Today.SeeTrain(lead, new Vector3(30, 0, 40)));
            Today.Arrived(lead);
            Today.End();
            JArray row = (JArray)Written(ids)[0];
            // The row holds the id from Ids, the name, 50 m, one arrival and a last field of 0.
            Assert.Equal(new JArray(ids.Of("L1"), "BN 12", 50, 1, 0), row, JToken.EqualityComparer);

            // The next game day starts over.
            Today.Begin(4, "Test Road", 1f);
            Assert.Empty(Written(ids));
        }
    }
}
