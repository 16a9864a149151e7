/*
 * Builds, from a data table, the set of capillaries whose row is flagged as used, and lets callers
 * find one by its position. Each flagged row becomes a UsedCapillary kept both in a list and in a
 * map keyed by position; the position lookup returns null when no entry has that position.
 */
using System;
using System.Collections.Generic;
using CaldaLio;
using System.Data;
using System.Globalization;

namespace CaldaLio
{
    public class UsedCapillary
    {
        public int PosNumber;
        public int Position;
        public int Number;
        public double Concentration;
        public string Name;

        public UsedCapillary()
        {
        }
    }

    
    public class UsedCapillaries
    {
        private List<UsedCapillary> TheList = new List<UsedCapillary>();
        private Dictionary<int, UsedCapillary> TheMap = new Dictionary<int, UsedCapillary>();
        private NumberFormatInfo TheNumberFormatInfo = new NumberFormatInfo();
        public UsedCapillaries(DataTable d)
        {
            TheNumberFormatInfo.NumberDecimalSeparator = ".";
            int totalCount = d.Rows.Count;
            UsedCapillary law = new UsedCapillary();
            string Conc;
            for (int i = 0; i < totalCount; i++)
            try
            {
                // Column 5 must hold text that parses as true or false; any failure in a row,
                // including a duplicate position at the map insert, is swallowed and the loop
                // moves on to the next row.
                if (bool.Parse((string)d.Rows[i][5]))
                {
                    law = new UsedCapillary();
                    try
                    {
                        law.Name = ((string)d.Rows[i][4]);
                    }
                    catch
                    {
                        law.Name = "";
                    }
                    law.Number = int.Parse((string)d.Rows[i][0]);
                    // PosNumber is the row index in the table.
                    law.PosNumber = i;
                    law.Position = int.Parse((string)d.Rows[i][2]);
                    Conc = ((string)d.Rows[i][1]);
                    // Commas become dots so that, for example, "0,25" and "0.25" both parse to
                    // 0.25 with the dot-separator format.
                    law.Concentration = double.Parse(Conc.Replace(',', '.'), TheNumberFormatInfo);
                    TheList.Add(law);
                    TheMap.Add(law.Position, law);
                }
            }
            catch (Exception)
            {
            }
        }

        public UsedCapillary GetCapallaryByPosition(int pos)
        {
            try
            {
                UsedCapillary law = TheMap[pos];
                return law;
            }
            catch
            {
                return null;
            }
        }
    }
}
