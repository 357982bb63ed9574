/*
 * Base class for the plug-in tests. Each instance clears patches and static records, builds a new
 * World, and sends Console output into a string that tests read through Log. Helpers start a
 * plug-in against a config folder of its own, read its SeededStock setting, and inspect materials,
 * merchant stock, prices and the methods an owner has patched. Dispose restores the console and
 * deletes the folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using GallantExample;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-ins hold static state and share the game's singletons, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GallantTests
{
    // Each test gets a fresh world, a config folder of its own and the log the plug-ins write.
    public abstract class PluginTest : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's .cfg files apart; the folder is removed only
        /// in Dispose.
        /// </summary>
        protected readonly string ConfigFolder =
            Path.Combine(Path.GetTempPath(), "gallant-tests", Guid.NewGuid().ToString("N"));
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected World World;

        protected PluginTest()
        {
            // Unload runs before the World is built, so patches and records left by an earlier
            // test cannot act on the new one.
            Unload();
            World = new World();
            Console.SetOut(log);
        }

        protected string Log => log.ToString();

        protected T Start<T>() where T : BepInEx.BaseUnityPlugin, new() => World.Start<T>(ConfigFolder);

        // What a restart of the game leaves: no patches and the plug-ins' static records cleared.
        protected static void Unload()
        {
            // UnpatchAll with no id removes every Harmony patch, not only those under the "tests"
            // id.
            new Harmony("tests").UnpatchAll();
            ((IDictionary)AccessTools.Field(typeof(GallantKnightWeapons), "Designs").GetValue(null)).Clear();
        }

        /// <summary>
        /// "SeededStock = " is 14 characters, so Substring(14) keeps just the value; Single throws
        /// if the line is missing or repeated.
        /// </summary>
        protected string Setting(string guid) => File.ReadAllLines(Path.Combine(ConfigFolder, guid + ".cfg"))
            .Single(line => line.StartsWith("SeededStock = ")).Substring(14);

        protected static Material[] Materials(Component model) =>
            model.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToArray();

        protected static string MainTexture(Material material) =>
            material.GetTexture(Shader.PropertyToID("_MainTex"))?.name;

        /// <summary>
        /// Destroyed items can stay in the pouch until Unity finishes destroying them, so items
        /// that test false or report IsPendingDestroy are not counted.
        /// </summary>
        protected int Stock(Merchant merchant, int id) =>
            merchant.MerchantPouch.GetItemsFromID(id).Count(item => item && !item.IsPendingDestroy);

        protected static void Buy(Merchant merchant, int id)
        {
            foreach (var item in merchant.MerchantPouch.GetItemsFromID(id)) UnityEngine.Object.Destroy(item.gameObject);
        }

        protected int Price(int id, Merchant merchant) => World.Spawn<Item>(id).GetBuyValue(World.Host, merchant, false);

        protected static string[] PatchedBy(string owner) => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner))
            .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();

        public void Dispose()
        {
            Console.SetOut(console);
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}
