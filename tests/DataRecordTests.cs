/*
 * Checks that UserCollection and AnalyticData serialize through Json.NET under their field names,
 * keeping the capitalised Rotation as written. Vector3 comes out as a nested object of its fields,
 * and the analytics dictionary as a nested object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace NormeVan.Tests
{
    public class DataRecordTests
    {
        [Fact]
        public void RecordsSerializeUnderTheirFieldNames()
        {
            // Only x and y are set, so the other vector fields serialize as 0.
            JObject user = JObject.Parse(JsonConvert.SerializeObject(new UserCollection { deviceID = "phone", position = new Vector3 { x = 1 }, Rotation = new Vector3 { y = 90 } }));
            JObject analytic = JObject.Parse(JsonConvert.SerializeObject(new AnalyticData { eventName = "open", data = new Dictionary<string, object> { ["floor"] = 3 } }));

            Assert.Equal("phone", (string)user["deviceID"]);
            Assert.Equal(1f, (float)user["position"]["x"]);
            Assert.Equal(90f, (float)user["Rotation"]["y"]);
            Assert.Equal("open", (string)analytic["eventName"]);
            Assert.Equal(3, (int)analytic["data"]["floor"]);
        }
    }
}
