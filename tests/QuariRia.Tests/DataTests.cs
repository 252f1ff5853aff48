/*
 * Unit tests for the Settings, Data and UpdateInfo helpers that need no relay. The settings tests
 * save to disk and load back, then assert what Load keeps, drops or rejects. Because each of them
 * writes the same file, the assembly attribute below turns off parallel runs. The other tests are
 * plain calls on the parsing helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The settings tests share one device.bin, and Mono's Windows Forms wants one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuariRia
{
    public class DataTests
    {
        [Fact]
        public void SettingsRoundTripKeepsEverySetting()
        {
            // Every optional field is set, so losing any one of them on the round trip fails the
            // test. Device is not set here but is compared below, so its initial value must also
            // survive Save and Load.
            Settings saved = new Settings { Unattended = true, AccessKey = Data.RandomHex(16), Light = true, Recent = new List<string> { "123456789", "987654321" } };
            saved.Save();
            Settings loaded = Settings.Load();
            Assert.Equal(saved.Device, loaded.Device);
            Assert.True(loaded.Unattended);
            Assert.Equal(saved.AccessKey, loaded.AccessKey);
            Assert.True(loaded.Light);
            Assert.Equal(saved.Recent, loaded.Recent);
        }

        [Fact]
        public void SettingsLoadRecentIdsOnlyAsNineAsciiDigitsWithoutDuplicatesAtMostTwenty()
        {
            // Twenty-five valid nine-digit ids, 100000000 through 100000024, which is more than
            // the cap of twenty.
            List<string> valid = Enumerable.Range(100000000, 25).Select(id => id.ToString()).ToList();
            // These are rejected in order: eight digits, Persian digits (not ASCII), a trailing
            // letter, and ten digits. The last valid id appears twice, and only its first copy
            // should remain.
            Settings saved = new Settings { Recent = new List<string> { "12345678", "۱۲۳۴۵۶۷۸۹", "12345678a", "1234567890", "111111111", "111111111" } };
            saved.Recent.AddRange(valid);
            saved.Save();
            // Expected result: 111111111 first, then the first 19 generated ids, for 20 in all.
            // Order is kept, and the surplus is cut from the tail rather than the head.
            Assert.Equal(new[] { "111111111" }.Concat(valid.Take(19)), Settings.Load().Recent);
        }

        [Fact]
        public void SettingsLoadRefusesAWrongDeviceOrAKeyThatIsNotHex()
        {
            // A device value from RandomHex(31) instead of the saved default must be refused with
            // InvalidDataException.
            new Settings { Device = Data.RandomHex(31) }.Save();
            Assert.Throws<InvalidDataException>(() => Settings.Load());
            // A 32-character key of 'G' must fail with FormatException, while a RandomHex(8) key
            // fails with InvalidDataException.
            new Settings { Unattended = true, AccessKey = new string('G', 32) }.Save();
            Assert.Throws<FormatException>(() => Settings.Load());
            new Settings { Unattended = true, AccessKey = Data.RandomHex(8) }.Save();
            Assert.Throws<InvalidDataException>(() => Settings.Load());
        }

        [Fact]
        public void NormalizeIdTurnsPersianAndArabicIndicDigitsIntoAsciiAndDropsTheRest()
        {
            // Persian ۱ ۲ ۰ and Arabic-Indic ٣ ٩ become ASCII digits. The hyphen, the space, the
            // bidirectional embedding character and the letter a are dropped, which leaves ten
            // digits in their original order.
            Assert.Equal("1234567890", Data.NormalizeId("۱۲٣-4 56\u202A7a8٩۰"));
            // Input with no digits gives the empty string, not null.
            Assert.Equal("", Data.NormalizeId("ID: --"));
        }

        [Fact]
        public void FlagCountsOnlyARealBooleanTrue()
        {
            // The string "true" and the integer 1 must not count, so Flag has to look for an
            // actual boolean value rather than anything truthy.
            Dictionary<string, object> packet = new Dictionary<string, object> { { "yes", true }, { "no", false }, { "text", "true" }, { "number", 1 } };
            Assert.True(Data.Flag(packet, "yes"));
            Assert.False(Data.Flag(packet, "no"));
            Assert.False(Data.Flag(packet, "text"));
            Assert.False(Data.Flag(packet, "number"));
            Assert.False(Data.Flag(packet, "missing"));
        }

        [Fact]
        public void UpdateInfoParsesOnlyAFourPartVersion()
        {
            UpdateInfo info = UpdateInfo.Parse("{\"version\":\"1.2.3.4\"}");
            Assert.Equal(new Version(1, 2, 3, 4), info.Version);
            // The download URL is built from the parsed version, so the installer file name
            // carries it.
            Assert.EndsWith("/QuariRia-Setup-1.2.3.4.exe", info.DownloadUrl);
            // Each of these must throw FormatException: three parts, a leading zero, a number
            // instead of a string, a missing version key, and an otherwise valid body enlarged by
            // 8192 characters of notes.
            foreach (string json in new[] { "{\"version\":\"1.2.3\"}", "{\"version\":\"01.2.3.4\"}", "{\"version\":1.2}", "{\"name\":\"1.2.3.4\"}", "{\"version\":\"1.2.3.4\",\"notes\":\"" + new string('x', 8192) + "\"}" })
            {
                Assert.Throws<FormatException>(() => UpdateInfo.Parse(json));
            }
        }

        [Fact]
        public void UpdateInfoIsNewerOnlyForAStrictlyGreaterVersion()
        {
            UpdateInfo info = UpdateInfo.Parse("{\"version\":\"1.2.3.4\"}");
            Assert.True(info.IsNewer(new Version(1, 2, 3, 3)));
            Assert.False(info.IsNewer(new Version(1, 2, 3, 4)));
            Assert.False(info.IsNewer(new Version(1, 10, 0, 0)));
        }
    }
}
