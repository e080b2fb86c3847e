/*
 * Round-trips map data through the Live Map types, checked against hand-worked numbers. Switch
 * legs are cut at their break distance, written with JsonOut and read back by MapModel, saved
 * layer choices are repaired by Fix, MapPainter.Pick turns screen points into a car and a station
 * through a MapView, and MapInfo.Search ranks names. Coordinates in the JSON are multiplied by its
 * scale, so 1000 with scale 10 reads as 100 m.
 */
using System;
using System.Collections.Generic;
using Briritor.LiveMap;
using Newtonsoft.Json;
using Xunit;

namespace VoiceRadio.Tests
{
    public class MapTests
    {
        /// <summary>
        /// Treats doubles within 1e-4 as equal, so re-read coordinates need not match exactly;
        /// every hash is 0, so no pair is told apart before Equals runs.
        /// </summary>
        private sealed class Near : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-4;
            public int GetHashCode(double x) => 0;
        }

        [Fact]
        public void SwitchLegsWrittenForTheTrackReadBackWhereTheyWere()
        {
            // Legs sampled every 2 m from points at (100, 50); the reverse leg stands 3 m off at
            // the third sample, so both are drawn 6 m out.
            var normal = new List<double> { 102, 50, 104, 50, 106, 50, 108, 50 };
            var reverse = new List<double> { 102, 50.2, 104, 51, 106, 53, 108, 55 };
            double pivot = SwitchShape.BreakDistance(normal, reverse, 80, 80);
            Assert.Equal(6, pivot);
            // A leg whose run ends sooner bounds it.
            Assert.Equal(3, SwitchShape.BreakDistance(normal, reverse, 80, 3));

            var j = new JsonOut();
            // The switch entry starts with the point 1000, 500, which scale 10 turns into (100,
            // 50), the origin the legs were sampled from; the two WriteLeg calls then add its
            // legs.
            j.Obj().Name("scale").Val(10).Name("seg").Arr().EndArr().Name("sw").Arr()
                .Arr().Val(1000).Val(500).Val(0).Val(-1).Val(-1);
            SwitchShape.WriteLeg(j, 100, 50, normal, pivot, 10);
            SwitchShape.WriteLeg(j, 100, 50, reverse, pivot, 10);
            j.EndArr().EndArr().EndObj();
            var model = new MapModel();
            model.ReadTrack(j.ToString());

            // Each leg reads back as the switch point followed by its samples up to the 6 m pivot,
            // so the 8 m sample is not kept.
            MapSwitch s = model.Track.Switches[0];
            Assert.Equal(new double[] { 100, 50, 102, 50, 104, 50, 106, 50 }, s.Normal, new Near());
            Assert.Equal(new double[] { 100, 50, 102, 50.2, 104, 51, 106, 53 }, s.Reverse, new Near());
        }

        [Fact]
        public void LayersFromAnOldFileGetTheirDefaultsBack()
        {
            var layers = JsonConvert.DeserializeObject<MapLayers>("{\"track\":\"height\",\"cars\":null,\"rivers\":false}");
            // Fix replaces the unknown "height" and the null cars value but keeps rivers false,
            // and the key still differs from that of fresh layers.
            layers.Fix();
            Assert.Equal("type", layers.track);
            Assert.Equal("dest", layers.cars);
            Assert.False(layers.rivers);
            Assert.NotEqual(new MapLayers().Key(), layers.Key());
        }

        [Fact]
        public void PickFindsACarAndAStationAtTheirScreenPoints()
        {
            var model = new MapModel();
            model.ReadTrack("{\"scale\":10,\"seg\":[]}");
            // Car 7 runs from (0, 0) to (10, 0) m; the station stands at (100, 200) m.
            model.ReadState("{\"scale\":10,\"cars\":[[7,0,0,100,0,100,0,null,0]]}");
            model.ReadDetails("{\"scale\":10,\"stations\":[[\"Elm\",1000,2000,5]]}");
            var painter = new MapPainter { Model = model };
            // The view centres (50, 100) m at 2 px per metre on an 800 by 600 screen, so that
            // point is pixel (400, 300) and screen y grows as z falls.
            var view = new MapView { X = 50, Z = 100, Scale = 2, W = 800, H = 600 };

            // Picks the middle of the car, (5, 0) m.
            MapTarget car = painter.Pick(view, view.SX(5), view.SY(0));
            Assert.Equal(MapKind.Car, car.Kind);
            Assert.Equal(7, car.Index);
            // (100, 200) is 50 m right of and 100 m above the centre: 100 px right, 200 px up.
            MapTarget station = painter.Pick(view, 503, 100);
            Assert.True(station.Same(new MapTarget { Kind = MapKind.Station, Index = 0 }));
            // Pixel (700, 500) is (200, 0) m, far from both the car and the station.
            Assert.Null(painter.Pick(view, 700, 500));
        }

        [Fact]
        public void SearchListsNamesStartingWithTheTextFirst()
        {
            var model = new MapModel();
            model.ReadTrack("{\"scale\":10,\"seg\":[],\"towns\":[[\"Burlington\",0,0,100],[\"Oak Ridge\",0,0,100]]," +
                "\"places\":[[\"Lakeoak Mill\",\"Oak Ridge\",0,0,0]]}");
            model.ReadDetails("{\"stations\":[[\"Red Oak\",0,0,0]]}");
            // Matching ignores case: Burlington is left out, and Oak Ridge, which begins with the
            // text, comes before names that only contain it.
            var names = MapInfo.Search(model, "OAK", false).ConvertAll(item => item.Name);
            Assert.Equal(new[] { "Oak Ridge", "Red Oak", "Lakeoak Mill" }, names);
        }
    }
}
