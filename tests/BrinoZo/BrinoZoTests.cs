/*
 * Checks undo and redo bookkeeping, collection mirroring and concentration parsing. The undo tests
 * install a new UndoManager.Instance first, because the static SetProperty records into that
 * shared instance and a leftover history would change CanUndo and IsDirty. The concentration cases
 * trace text to a base unit: "2.5 mM" becomes 2.5e-3 molar, and "3 µg/ml" becomes 3e-3 g/L. In
 * each case the unit as typed is kept as OriginalUnit.
 */
using System.Collections.Generic;
using BrinoZo;
using BrinoZo.UndoRedo;
using Xunit;

namespace Tests.BrinoZo
{
    public class BrinoZoTests
    {
        public class Person
        {
            public string Name { get; set; }
        }

        [Fact]
        public void UndoManagerUndoesAndRedoesAPropertyChange()
        {
            UndoManager.Instance = new UndoManager();
            var person = new Person { Name = "A" };

            UndoManager.SetProperty(person, () => person.Name, "B", "rename");
            Assert.Equal("B", person.Name);
            Assert.True(UndoManager.Instance.IsDirty);

            UndoManager.Instance.UndoLastCommand();
            Assert.Equal("A", person.Name);
            Assert.False(UndoManager.Instance.IsDirty);
            Assert.True(UndoManager.Instance.CanRedo);

            UndoManager.Instance.RedoLastCommand();
            Assert.Equal("B", person.Name);
            Assert.False(UndoManager.Instance.CanRedo);
        }

        [Fact]
        public void NewChangeAfterUndoingPastTheSavedStateStaysDirty()
        {
            UndoManager.Instance = new UndoManager();
            var person = new Person { Name = "A" };
            UndoManager.SetProperty(person, () => person.Name, "B", "rename");
            // The saved point is the state after B. After undoing back to A and recording C,
            // neither C nor a second undo back to A matches that point, so IsDirty stays true both
            // times.
            UndoManager.Instance.SetClean();
            UndoManager.Instance.UndoLastCommand();

            UndoManager.SetProperty(person, () => person.Name, "C", "rename");
            Assert.True(UndoManager.Instance.IsDirty);
            UndoManager.Instance.UndoLastCommand();
            Assert.True(UndoManager.Instance.IsDirty);
        }

        [Fact]
        public void SynchronizerRemovesAReplacedItem()
        {
            var source = new RangeObservableCollection<string> { "a", "b" };
            var target = new List<string>();
            // The synchronizer keeps target an upper-cased mirror of source until it is disposed:
            // replacing index 0 puts "C" in the same position, and RemoveAt drops it again.
            using (new CollectionSynchronizer<string, string>(source, target, s => s.ToUpperInvariant()))
            {
                source[0] = "c";
                Assert.Equal(new[] { "C", "B" }, target);
                source.RemoveAt(0);
                Assert.Equal(new[] { "B" }, target);
            }
        }

        [Theory]
        [InlineData("2.5 mM", 2.5e-3, Concentration.BaseUnits.Molar, "mM")]
        [InlineData("40 µM", 4e-5, Concentration.BaseUnits.Molar, "µM")]
        [InlineData("3 µg/ml", 3e-3, Concentration.BaseUnits.GramPerLitre, "µg/ml")]
        public void ConcentrationParsesValueAndConvertsToBaseUnit(string text, double baseValue, Concentration.BaseUnits baseUnit, string unit)
        {
            var concentration = Concentration.Parse(text);
            // Compared to 12 decimal places because unit conversion such as 2.5 × 1e-3 is not
            // exact in binary floating point.
            Assert.Equal(baseValue, concentration.BaseValue, 12);
            Assert.Equal(baseUnit, concentration.BaseUnit);
            Assert.Equal(unit, concentration.OriginalUnit);
        }

        [Fact]
        public void ConcentrationRejectsUnparsableTextAndShowsSensibleUnit()
        {
            // A comma decimal separator is not accepted, and a number without a unit is undefined
            // even when Molar is passed as the only base unit.
            Assert.True(Concentration.Parse("1,5 mM").IsUndefined);
            Assert.True(Concentration.Parse("5", new[] { Concentration.BaseUnits.Molar }).IsUndefined);
            // 2.5e-7 M equals 250 nM, so the display picks nM and starts with 250.
            Assert.StartsWith("250", Concentration.Parse("2.5e-7 M").PrettyValueAndSensibleUnit);
            Assert.EndsWith("nM", Concentration.Parse("2.5e-7 M").PrettyValueAndSensibleUnit);
        }
    }
}
