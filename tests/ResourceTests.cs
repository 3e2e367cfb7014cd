/*
 * Reads every key in the application's compiled resource container and checks that each name the
 * program loads at run time is among them, so a missing or renamed resource fails here instead of
 * at startup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using Xunit;

namespace VDAValidationTool.Tests
{
    public class ResourceTests
    {
        // WPF keeps its resources lower-cased in <assembly>.g.resources, where StartupUri, the skin
        // dictionaries, the pack URIs and the splash screen look them up.
        [Fact]
        public void EveryResourceLoadedByNameIsBuiltIn()
        {
            HashSet<string> keys = new HashSet<string>();
            // IniFile only locates the application assembly; if the stream is absent,
            // GetManifestResourceStream returns null and the ResourceReader constructor throws, so
            // the test fails.
            using (ResourceReader reader = new ResourceReader(typeof(IniFile).Assembly.GetManifestResourceStream("VDAValidationTool.g.resources")))
            {
                IDictionaryEnumerator entry = reader.GetEnumerator();
                while (entry.MoveNext())
                    keys.Add((string)entry.Key);
            }

            // Names are written in lower case, as the container stores them, because Contains
            // compares them exactly.
            string[] loaded = {
                "ccleaner.baml", "skins/elrolio.baml", "skins/rallatro.baml",
                "images/expandchevrondowngroup_16x20.png", "images/expandchevronrightgroup_20x.png",
                "images/vso_checkmark_green_20x_24x.png", "images/cancel.ico",
                "images/vvt_arrows_green-top.png", "images/vvt_arrows_red-top.png",
                "images/vvt_arrows_green-bottom.png", "images/vvt_arrows_red-bottom.png",
                "images/vvt_splash-screen.gif", "images/vvt_splash_rallatro.jpg" };
            foreach (string name in loaded)
                Assert.Contains(name, keys);
        }
    }
}
