/*
 * Checks that ChannelPlan.Clean turns null into the defaults and any other list into exactly nine
 * names, padded with empty strings and cut after the ninth.
 */
using System.Collections.Generic;
using Xunit;

namespace VoiceRadio.Tests
{
    public class ChannelPlanTests
    {
        [Fact]
        public void CleanAlwaysGivesNineNames()
        {
            Assert.Equal(ChannelPlan.Defaults, ChannelPlan.Clean(null));

            var shortList = ChannelPlan.Clean(new List<string> { " Yard <b>2</b>\n", null });
            // The angle brackets and line break are removed, the outer spaces trimmed, and the
            // null entry becomes empty.
            Assert.Equal(new[] { "Yard b2/b", "", "", "", "", "", "", "", "" }, shortList);

            var longList = new List<string>();
            for (int i = 1; i <= 12; i++) longList.Add("Channel number " + i + " of twelve");
            var clean = ChannelPlan.Clean(longList);
            Assert.Equal(9, clean.Count);
            // Long names are shortened: the ninth keeps only its first 16 characters.
            Assert.Equal("Channel number 9", clean[8]);
            Assert.Equal("", ChannelPlan.Name(shortList, 10));
        }
    }
}
