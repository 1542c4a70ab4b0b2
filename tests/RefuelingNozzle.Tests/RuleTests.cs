using System.Collections.Generic;
using System.IO;
using CitizenFX.Core;
using Xunit;

namespace RefuelingNozzle.Tests
{
    public class RuleTests
    {
        [Fact]
        public void SectionScriptReadsSectionsPairsAndComments()
        {
            string folder = Resource.WithSettings();
            // The stray "}", the "//" lines, the duplicate key, the word in place of a number and
            // the overflowing number each test a parse rule.
            File.WriteAllText(Path.Combine(folder, "test.ini"),
                "loose 1\r\n}\r\n// note\r\n{[One]\r\nkey first\r\nkey second\r\n//key hidden\r\nnumber 42\r\nword three\r\nhuge 99999999999\r\n}\r\n{Empty}\r\n");
            Simulation.Reset(folder);
            SectionScript script = new SectionScript("test.ini", true);

            // A pair before any section is stored under the empty section name.
            Assert.Equal("1", script.GetValue("", "loose", ""));
            // When a key is repeated, the first value wins.
            Assert.Equal("first", script.GetValue("[One]", "key", ""));
            Assert.Equal("none", script.GetValue("[One]", "//key", "none"));
            Assert.Equal(42, script.GetValue("[One]", "number", 0));
            Assert.Equal(3.5f, script.GetValue("[One]", "word", 3.5f));
            // 99999999999 overflows an int, so the default is returned.
            Assert.Equal(7, script.GetValue("[One]", "huge", 7));
            // A section with no pairs still exists.
            Assert.True(script.SectionExists("Empty"));
            Assert.Equal(7, script.GetValue("[Missing]", "number", 7));
            Assert.Equal(7, script.GetValue("[One]", "missing", 7));
        }

        [Fact]
        public void FrameTimerFiresOncePastItsIntervalWithTheOvershoot()
        {
            Simulation.Reset(Resource.Root);
            FrameTimer timer = new FrameTimer(100);
            List<FrameTimerEventArgs> fired = new List<FrameTimerEventArgs>();
            timer.Elapsed += (sender, args) => fired.Add(args);
            timer.Start();
            Simulation.GameTime += 150;
            timer.Update();
            timer.Update();

            FrameTimerEventArgs elapsed = Assert.Single(fired);
            // With an interval of 100 and 150 ms elapsed, the overshoot is 50 and the reported
            // interval is 150.
            Assert.Equal(50, elapsed.Difference);
            Assert.Equal(50, elapsed.ErrorRate);
            Assert.Equal(150, elapsed.Interval);
            Simulation.GameTime += 60;
            // Firing restarts the count, so only the later 60 ms show.
            Assert.Equal(60, timer.TimeElapsed);
            timer.Stop();
            // A stopped timer reports -1.
            Assert.Equal(-1, timer.TimeElapsed);
        }

        [Fact]
        public void JsonVarWritesEachValueAsAString()
        {
            Assert.Equal("{\"Type\":\"playSound\",\"File\":\"pickup\"}", JsonVar.GenerateJsonString(new JsonVar("Type", "playSound"), new JsonVar("File", "pickup")));
            // With no pairs the output is an empty object.
            Assert.Equal("{}", JsonVar.GenerateJsonString());
        }
    }
}
