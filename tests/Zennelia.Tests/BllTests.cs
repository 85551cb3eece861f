/*
 * Tests the loading and saving of the site list by Config, reading the old three-list format by
 * OldConfig, the password-protected single-file Zip, and how AsyncObservableCollection raises its
 * changes. xUnit creates a new instance for each test and disposes it afterwards, so each test
 * gets a fresh temp directory that is removed with its contents. Config is used through static
 * members, so each test loads its own file before asserting on Config.ObjectConfig.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TmControl.Bll.Zip;
using Xunit;
using Zennelia.Bll;
using Zennelia.Bll.Infrastructure;

namespace Zennelia.Tests
{
    public class BllTests : IDisposable
    {
        /// <summary>
        /// Four sites, three of them with a dashed BssNumber. The regions asserted below include 12
        /// and 52, the text before the dash, while the undashed 777 has none.
        /// </summary>
        private const string SitesXml =
            "<?xml version=\"1.0\"?>\n<ObjectConfigData><Objects>" +
            "<ConfigData><Name>Липки</Name><BssNumber>52-014</BssNumber><Id>5214</Id></ConfigData>" +
            "<ConfigData><Name>Заречье</Name><BssNumber>12-101</BssNumber><Id>12101</Id></ConfigData>" +
            "<ConfigData><Name>Озёры</Name><BssNumber>52-020</BssNumber><Id>5220</Id></ConfigData>" +
            "<ConfigData><Name>Без региона</Name><BssNumber>777</BssNumber><Id>777</Id></ConfigData>" +
            "</Objects></ObjectConfigData>";

        /// <summary>
        /// A Guid in "N" format (32 hex digits, no dashes) keeps each test's directory unique.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "zennelia-" + Guid.NewGuid().ToString("N"));

        public BllTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ConfigLoadsTheSiteListWithABlankRowAndItsRegions()
        {
            var file = Path.Combine(_dir, "sites.xml");
            File.WriteAllText(file, SitesXml);

            Config.Load(file);

            var objects = Config.ObjectConfig.Objects;
            // Load puts a "Не выбрано" row with Id 0 ahead of the four rows from the file.
            Assert.Equal(new[] { "Не выбрано", "52-014", "12-101", "52-020", "777" }, objects.Select(o => o.BssNumber));
            Assert.Equal(0, objects[0].Id);
            Assert.Equal(new[] { "1234567890", "12", "52" }, Config.ObjectConfig.GetRegions().Select(r => r.Value));

            // Loading a file that does not exist leaves the earlier list in place. Assert.Same
            // checks that it is the very same instance.
            Config.Load(Path.Combine(_dir, "missing.xml"));

            Assert.Same(objects, Config.ObjectConfig.Objects);
        }

        [Fact]
        public void ConfigPrefersTheZipBesideTheXml()
        {
            var file = Path.Combine(_dir, "sites.xml");
            // The XML has no sites while the zip beside it holds all four. The five-row result
            // therefore shows that Load read the zip.
            File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<ObjectConfigData><Objects /></ObjectConfigData>");
            File.WriteAllBytes(Path.Combine(_dir, "sites.zip"),
                Zip.DoSingleArhive(Encoding.UTF8.GetBytes(SitesXml), "sites.xml", 5, "ZIP_PASSWORD_PLACEHOLDER"));

            Config.Load(file);

            Assert.Equal(new[] { "Не выбрано", "52-014", "12-101", "52-020", "777" }, Config.ObjectConfig.Objects.Select(o => o.BssNumber));

            // Index 4 is "777", because the blank row sits at index 0. sites.zip still exists and
            // Load prefers it, so the shorter list after reloading shows that Save updated what
            // Load reads.
            Config.ObjectConfig.Objects.RemoveAt(4);
            Config.Save(file);
            Config.Load(file);

            Assert.Equal(new[] { "Не выбрано", "52-014", "12-101", "52-020" }, Config.ObjectConfig.Objects.Select(o => o.BssNumber));
        }

        [Fact]
        public void ConfigSaveThenLoadKeepsOneBlankRow()
        {
            var file = Path.Combine(_dir, "sites.xml");
            File.WriteAllText(file, SitesXml);
            Config.Load(file);

            var saved = Path.Combine(_dir, "saved.xml");
            Config.Save(saved);
            Config.Load(saved);

            // A save and reload keep exactly one Id-0 row: the blank row plus four sites make 5.
            Assert.Single(Config.ObjectConfig.Objects, o => o.Id == 0);
            Assert.Equal(5, Config.ObjectConfig.Objects.Count);
        }

        [Fact]
        public void OldConfigReadsTheThreeListsWithDefaultsAndRethrowsABadId()
        {
            var file = Path.Combine(_dir, "old.xml");
            File.WriteAllText(file,
                "<Config>" +
                "<ConfigDataList><ConfigData BssNumber=\"52-020\" Id=\"5220\" Name=\"Озёры\" /><ConfigData /></ConfigDataList>" +
                "<ApnDataList><ApnData Name=\"МТС\" Apn=\"m2m\" Username=\"u\" Password=\"p\" /><ApnData /></ApnDataList>" +
                "<LoadCastomerDataList><LoadCastomerData Id=\"7\" Name=\"Связь\" /><LoadCastomerData /></LoadCastomerDataList>" +
                "</Config>");

            OldConfig.Load(file);

            // An element with no attributes gets defaults: 9999/0/ERROR_Config for a site,
            // ERROR_Config/internet with empty login and password for an APN, and 0/ERROR_Config
            // for a customer. In the last two lists the default entry comes first, even though it
            // is second in the file.
            Assert.Equal(new[] { "52-020/5220/Озёры", "9999/0/ERROR_Config" },
                OldConfig.ConfigDataList.Objects.Select(o => $"{o.BssNumber}/{o.Id}/{o.Name}"));
            Assert.Equal(new[] { "ERROR_Config/internet//", "МТС/m2m/u/p" },
                OldConfig.ApnDataList.Select(a => $"{a.Name}/{a.Apn}/{a.Username}/{a.Password}"));
            Assert.Equal(new[] { "0/ERROR_Config", "7/Связь" },
                OldConfig.LoadCastomerDataList.Select(c => $"{c.Id}/{c.Name}"));

            File.WriteAllText(file, "<Config><ConfigDataList><ConfigData Id=\"x1\" /></ConfigDataList></Config>");
            // "x1" is not an integer, and the FormatException reaches the caller instead of being
            // replaced by a default.
            Assert.Throws<FormatException>(() => OldConfig.Load(file));
        }

        [Fact]
        public void ZipRoundTripNeedsThePassword()
        {
            var data = Encoding.UTF8.GetBytes(SitesXml);

            var archive = Zip.DoSingleArhive(data, "sites.xml", 5, "secret");

            Assert.Equal(data, Zip.DoSingleUnZip(archive, "secret"));
            // Unpacking without the password must fail with some exception.
            Assert.ThrowsAny<Exception>(() => Zip.DoSingleUnZip(archive));
        }

        /// <summary>
        /// Counts Send calls and runs the callback at once on the calling thread, so a change sent
        /// through it is visible as soon as Add returns.
        /// </summary>
        private class RecordingContext : SynchronizationContext
        {
            public int Sent;

            public override void Send(SendOrPostCallback d, object state)
            {
                Sent++;
                d(state);
            }
        }

        [Fact]
        public async Task AsyncCollectionRaisesChangesThroughTheCreatorContext()
        {
            var context = new RecordingContext();
            var saved = SynchronizationContext.Current;
            // The context is current only while the collection is built, so the collection can
            // capture it. The finally block restores the previous context for code that runs later
            // on this thread.
            SynchronizationContext.SetSynchronizationContext(context);
            AsyncObservableCollection<SimpleTextData> collection;
            try
            {
                collection = new AsyncObservableCollection<SimpleTextData>();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(saved);
            }
            var changes = new List<NotifyCollectionChangedAction>();
            collection.CollectionChanged += (s, e) => changes.Add(e.Action);

            // The Add runs on a pool thread, not on the test thread. The Sent count shows that the
            // change event went through the captured context's Send.
            await Task.Run(() => collection.Add(new SimpleTextData { Text = "1.1", Value = "220" }));

            Assert.Equal(new[] { NotifyCollectionChangedAction.Add }, changes);
            Assert.True(context.Sent >= 1);

            // This collection is built on a pool thread that has no context. Adding to it later on
            // a thread that does have one must still store the item.
            var madeWithoutContext = await Task.Run(() => new AsyncObservableCollection<SimpleTextData>());
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                madeWithoutContext.Add(new SimpleTextData { Text = "1.2", Value = "48" });
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(saved);
            }
            Assert.Single(madeWithoutContext);
        }
    }
}
