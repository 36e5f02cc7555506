/*
 * Tests clsDefault's input validators and the error marks they leave. Mark reads the error text
 * from the ErrorProvider that the validators keep in the TextBox's Tag. The tests pin down
 * inclusive length and numeric bounds, the different messages of the integer and double checks,
 * that empty text passes only when it is allowed, and the German date and date-time formats with
 * their year limits.
 */
using System.Windows.Forms;
using Xunit;

namespace SelsaVel.Tests
{
    public class ValidationTests
    {
        static string Mark(TextBox pBox) { return ((ErrorProvider)pBox.Tag).GetError(pBox); }

        [Fact]
        public void CheckLenBoundsAreInclusive()
        {
            TextBox lBox = new TextBox();
            lBox.Text = "a";
            // One character is below the minimum of 2, and six characters are above the maximum of
            // 5.
            Assert.False(clsDefault.CheckLen(lBox, 2, 5));
            Assert.Equal("Fehler Feldlänge", Mark(lBox));
            lBox.Text = "abcdef";
            Assert.False(clsDefault.CheckLen(lBox, 2, 5));
            lBox.Text = "ab";
            // Both bounds are accepted: 2 and 5 characters pass, and passing clears the mark.
            Assert.True(clsDefault.CheckLen(lBox, 2, 5));
            Assert.Equal("", Mark(lBox));
            lBox.Text = "abcde";
            Assert.True(clsDefault.CheckLen(lBox, 2, 5));
        }

        [Fact]
        public void CheckNumericRangeAndText()
        {
            TextBox lBox = new TextBox();
            lBox.Text = "10";
            // 10 equals the upper bound, so it is accepted by both checks.
            Assert.True(clsDefault.CheckNumericInteger(lBox, 1, 10, false));
            Assert.True(clsDefault.CheckNumericDouble(lBox, 1, 10, false));
            Assert.Equal("", Mark(lBox));
            lBox.Text = "11";
            Assert.False(clsDefault.CheckNumericInteger(lBox, 1, 10, false));
            Assert.Equal("Fehler falsche Eingabe", Mark(lBox));
            Assert.False(clsDefault.CheckNumericDouble(lBox, 1, 10, false));
            // The double check leaves a different message than the integer check.
            Assert.Equal("Fehler in Eingabe", Mark(lBox));
            lBox.Text = "x";
            Assert.False(clsDefault.CheckNumericInteger(lBox, 1, 10, false));
            Assert.False(clsDefault.CheckNumericDouble(lBox, 1, 10, false));
            lBox.Text = "";
            Assert.False(clsDefault.CheckNumericInteger(lBox, 1, 10, false));
            Assert.False(clsDefault.CheckNumericDouble(lBox, 1, 10, false));
            // With the last argument true, empty text passes and the mark is cleared.
            Assert.True(clsDefault.CheckNumericInteger(lBox, 1, 10, true));
            Assert.True(clsDefault.CheckNumericDouble(lBox, 1, 10, true));
            Assert.Equal("", Mark(lBox));
        }

        [Fact]
        public void GermanDateAndTime()
        {
            // 2020 is a leap year, so 29 February passes, while 31 April does not exist.
            Assert.True(clsDefault.IsGermanDate("29.02.2020"));
            Assert.False(clsDefault.IsGermanDate("31.04.2020"));
            Assert.False(clsDefault.IsGermanDate("29/02/2020"));
            // The years 1899 and 2101 are rejected, while 2100 is accepted.
            Assert.False(clsDefault.IsGermanDate("01.01.1899"));
            Assert.False(clsDefault.IsGermanDate("01.01.2101"));
            Assert.True(clsDefault.IsGermanDateTime("31.12.2100 23:59"));
            // Hour 24 and minute 60 are both out of range.
            Assert.False(clsDefault.IsGermanDateTime("31.12.2100 24:00"));
            Assert.False(clsDefault.IsGermanDateTime("31.12.2100 23:60"));
        }
    }
}
