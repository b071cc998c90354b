/*
 * Runs ValidateService.Card on sample cards, expecting true only for all-digit input whose length
 * fits a range such as "4-6" or an exact "10".
 */
using Plugin.App.Services;
using Xunit;

namespace Plugin.App.Tests
{
    public class ValidateServiceTests
    {
        /// <summary>
        /// An empty card must fail, even though it contains no non-digit character.
        /// </summary>
        [Theory]
        [InlineData("12345", "4-6", true)]
        [InlineData("123", "4-6", false)]
        [InlineData("12a45", "4-6", false)]
        [InlineData("1234567890", "10", true)]
        [InlineData("12345678901", "10", false)]
        [InlineData("", "10", false)]
        public void Card_AcceptsOnlyDigitsWithinTheRange(string card, string range, bool expected)
        {
            Assert.Equal(expected, new ValidateService().Card(card, range));
        }
    }
}
