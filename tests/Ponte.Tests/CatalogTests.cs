/*
 * Checks both programs' UiText catalogs, reaching PonteSetup's through the setup alias: both
 * follow one language file and switch together, and every literal UiText.Text call in both source
 * trees needs a catalog entry.
 */
extern alias setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;
using Xunit;
using SetupText = setup::Ponte.UiText;

namespace Ponte.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void BothProgramsShowTheChosenLanguage()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ponte-catalog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Init reads the language from this file, so both catalogs start in English.
            File.WriteAllText(Path.Combine(folder, "ui-language.txt"), "en");
            // The finally resets both to Portuguese and removes the folder.
            try
            {
                UiText.Init(folder); SetupText.Init(folder);
                Assert.Equal("Turn on access", UiText.Text("Ativar acesso"));
                Assert.Equal("Access paused.", UiText.Text("Acesso pausado."));
                Assert.Equal("Screenshot saved in Pictures\\Ponte.", UiText.Text("Print salvo em Imagens\\Ponte."));
                Assert.Equal("Install Ponte", SetupText.Text("Instalar Ponte"));
                UiText.Select("es"); SetupText.Select("es");
                Assert.Equal("Código no válido o caducado.", UiText.Text("Código inválido ou expirado."));
                Assert.Equal("Invitación guardada. El acceso está en pausa.\nPara conectar, activa el acceso en la pestaña Inicio.", UiText.Text("Convite salvo. O acesso está pausado.\nPara conectar, ative o acesso na aba Início."));
                Assert.Equal("Cerrar", SetupText.Text("Fechar"));
            }
            finally { UiText.Language = SetupText.Language = "pt"; Directory.Delete(folder, true); }
        }

        [Fact]
        public void EveryLiteralTextOfBothProgramsHasAnEntry()
        {
            // Read with the JSON reader that keeps keys as written: Mono's JavaScriptSerializer trims
            // the spaces and line breaks at the ends of keys (.NET Framework's keeps them).
            var catalog = new Dictionary<string, int>();
            // Each key becomes an element name, or, when it is not a valid XML name, an item
            // element whose item attribute holds it; the child count is its number of
            // translations.
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(typeof(UiText).Assembly.GetManifestResourceStream("ponte.i18n.json"), XmlDictionaryReaderQuotas.Max))
                foreach (var entry in XElement.Load(reader).Elements()) catalog[(string)entry.Attribute("item") ?? entry.Name.LocalName] = entry.Elements().Count();
            // Five levels up from the test output folder, where the Ponte and PonteSetup folders
            // are expected.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..");
            var texts = new[] { "Ponte", "PonteSetup" }.SelectMany(part => Directory.GetFiles(Path.Combine(root, part, "src"), "*.cs"))
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"UiText\.Text\(""((?:[^""\\]|\\.)*)""\)").Cast<Match>())
                .Select(match => Regex.Unescape(match.Groups[1].Value)).Distinct().ToArray();
            // Stops a wrong root or pattern from finding nearly nothing and passing the next
            // check.
            Assert.True(texts.Length > 200);
            // Each literal needs exactly two translations; texts passed through variables are not
            // matched.
            Assert.Empty(texts.Where(text => !catalog.ContainsKey(text) || catalog[text] != 2));
        }
    }
}
