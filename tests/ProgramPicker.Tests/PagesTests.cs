using Efk.Common.Wpf;
using Xunit;

namespace ProgramPicker.Tests
{
    public class PagesTests : ProgramPickerTestBase
    {
        [Fact]
        public void APageTitleIsSetReadAndCleared()
        {
            Pages.SetPageText(7, "Mail", true, 1);
            Assert.Equal("Mail", Pages.GetPageText(7, 1));
            Assert.Null(Pages.GetPageText(8, 1));

            Pages.ClearPageText(7, true, 1);
            Assert.Null(Pages.GetPageText(7, 1));
        }

        [Fact]
        public void WithFourLettersPagesOneToFourShareOneTitle()
        {
            Pages.SetPageText(2, "Work", true, 4);

            Assert.Equal("Work", Pages.GetPageText(1, 4));
            Assert.Equal("Work", Pages.GetPageText(4, 4));
            Assert.Null(Pages.GetPageText(5, 4));
            // Stored under key 1, which is page 1 when one letter is used per page.
            Assert.Equal("Work", Pages.GetPageText(1, 1));
        }

        [Fact]
        public void WithTwoLettersPagesSeventeenAndEighteenShareOneTitle()
        {
            Pages.SetPageText(17, "Docs", true, 2);

            Assert.Equal("Docs", Pages.GetPageText(18, 2));
            Assert.Null(Pages.GetPageText(16, 2));
            Assert.Null(Pages.GetPageText(19, 2));
        }

        [Fact]
        public void AnEmptyTitleReadsAsNone()
        {
            Pages.SetPageText(20, "", true, 1);

            Assert.Null(Pages.GetPageText(20, 1));
            Assert.Null(Pages.GetPageText(null, 1));
        }

        [Fact]
        public void TitlesAreKeptThroughAFreshLoadOfThePagesFile()
        {
            Pages.SetPageText(30, "Games", true, 1);

            var stored = OptionFile<Pages>.Load("Pages").Value;
            Assert.Equal("Games", stored.All[30]);
        }
    }
}
