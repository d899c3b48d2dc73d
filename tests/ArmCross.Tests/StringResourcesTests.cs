/*
 * Checks that StringResourcesService returns the ru.json text for known keys and the key itself
 * when no text is found.
 */
using System.IO;
using ArmCross.Services.ConfigurationService;
using ArmCross.Services.ConfigurationService.ISavers;
using ArmCross.Services.StringResourcesService;
using Xunit;

namespace ArmCross.Tests
{
    public class StringResourcesTests
    {
        // Assets/StringResources/ru.json is copied next to the program (and the tests)
        [Fact]
        public void Returns_the_ru_text_of_a_key_and_the_key_itself_when_unknown()
        {
            // The service needs App.ConfigurationService. ??= keeps one already set by another
            // test and otherwise saves to a temp config file.
            App.ConfigurationService ??= new ConfigurationService(new TextFileSaver(Path.Combine(Path.GetTempPath(), "armcross-strres-tests-config.json")));

            var strings = new StringResourcesService();

            Assert.Equal("Ошибка", strings["error"]);
            Assert.Equal("Отчёт о потерях связи", strings[Services.StringResources.COMMUNICATION_LOSS_REPORT]);
            Assert.Equal("noSuchKey", strings["noSuchKey"]);
        }
    }
}
