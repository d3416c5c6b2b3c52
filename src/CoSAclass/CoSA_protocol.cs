/*
 * Parses text lines from a device link into one shared Results object and returns a code telling
 * the caller what kind of line arrived. GetData picks a branch from each line's start and end
 * markers, splits it on ';' (or '-' for the version banner) and writes the fields into Env. Only
 * the fields that a given line carries are overwritten, so Env always holds the newest value seen
 * for each field. getSplineTot combines the four spline values with the Xpos breakpoints stored in
 * Env. BuildTracking and DecodeTrackingToString pack and unpack a 28-bit tracking word and do not
 * touch Env.
 */
using System;
using System.Linq;

namespace CoSAclass
{
    public class CoSA_protocol
    {

        /// <summary>
        /// Created once in the constructor and never replaced, so callers can keep a reference to
        /// it; each GetData call changes this same object.
        /// </summary>
        public Results Env { get; private set; }

        public CoSA_protocol()
        {
            Env = new Results();
        }

        /// <summary>
        /// Returns 0 for empty input and for the normal and extended monitor frames, 3 for a system
        /// parameter line, 2 for a DMP line, 5 or 4 for a recognised version banner, and the retOut
        /// values for acknowledgements and unrecognised or failing lines.
        /// </summary>
        public int GetData(string Data)
        {
            int dataOut;
            dataOut = 0;

            try
            {
                // Null or empty input returns 0 before any branch runs, so Env is left unchanged.
                if (Data == null || Data == "")
                    return (dataOut);

                //Single Normal
                if (Data.EndsWith("<E>\r\n") && Data.Length >= 60 && Data.StartsWith("<S>"))
                {
                    // After the split, field 0 still holds the "<S>" start marker, so the data
                    // fields are read from index 1 to index 10.
                    string[] TMPdat = Data.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    // Input parameters Joystick
                    Env.Abs = Convert.ToInt16(TMPdat[1]);            // Absolute value of the Joystick deflection , the sign of the current indicates the direction
                    Env.Trig = Convert.ToInt16(TMPdat[2]);           // Trigger
                    Env.TrigC = Convert.ToInt16(TMPdat[3]);          // Trigger left
                    // Output parameter
                    Env.Out = Convert.ToInt16(TMPdat[4]);            // output current
                    Env.Brake = Convert.ToInt16(TMPdat[6]);          // brake relay state
                    Env.Hrs = Convert.ToInt32(TMPdat[5]);            // operation hours
                    // Field 10 is compared as text: "100" sets MinBit only, "010" sets MaxBit
                    // only, and any other value clears both.
                    Env.MinBit = (TMPdat[10] == "100");
                    Env.MaxBit = (TMPdat[10] == "010");
                    Env.BrakePot = Convert.ToInt16(TMPdat[7]);       // brake current potentiometer
                    Env.SensPot = Convert.ToInt16(TMPdat[8]);        // Ths POT
                    Env.CurvePot = Convert.ToInt16(TMPdat[9]);       // Curve Position Angle

                }
                //Single Extended
                else if (Data.EndsWith("!\r\n") && Data.Length >= 25 && Data.StartsWith("#"))
                {
                    //#I0080;O0041;P0260;S0200;C0700;31!
                    string[] TMPdat = Data.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // Input parameters
                    Env.Abs = Convert.ToInt16(TMPdat[1]);                 // Joystick value
                    Env.Trig = 0;                                     // only present in the Scotare, so it will be modified in the future
                    Env.TrigC = 0;                                    // only present in the Scotare, so it will be modified in the future
                    // Output parameter
                    Env.Out = Convert.ToInt16(TMPdat[2]);                 // output current
                    Env.Brake = 0;                                    //no brake present
                    Env.Hrs = 0;                                      // No data for operation hours

                    Env.BrakePot = Convert.ToInt16(TMPdat[3]);       // brake current potentiometer
                    Env.SensPot = Convert.ToInt16(TMPdat[4]);        // Ths POT
                    Env.CurvePot = Convert.ToInt16(TMPdat[5]);       // Curve Position Angle
                    // Trim strips the trailing "\r\n", so a last field of "02!\r\n" becomes "02!"
                    // and sets MinBit.
                    Env.MinBit = ((TMPdat[6].Trim()) == "02!");        // min go end
                    Env.MaxBit = ((TMPdat[6].Trim()) == "01!");        // max go end

                }
                // double set data or brake current (lower values)
                else if (Data.StartsWith("SM;") || Data.StartsWith("SB;"))
                {
                    // Acknowledgement lines only set the return code; Env is not changed.
                    dataOut = (int)retOut.retOkEvent;
                }
                //System parameter
                else if (Data.StartsWith("getSys=") )
                {
                    // Substring(7) removes the seven characters of "getSys=", so index 0 is the
                    // first parameter.
                    string[] TMPdat = Data.Substring (7).Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    Env.ThsMin = Convert.ToInt16(TMPdat[0]);
                    Env.ThsMax = Convert.ToInt16(TMPdat[1]);


                    Env.IIRcoef = Convert.ToInt16(TMPdat[5]);
                    // The device code is remapped: 1 becomes 2, 2 becomes 1, and every other value
                    // becomes 0.
                    if (Env.IIRcoef == 1)           // Max value with low responce
                        Env.IIRcoef = 2;
                    else if (Env.IIRcoef == 2)      // Min value with high responce
                        Env.IIRcoef = 1;
                    else Env.IIRcoef = 0;           // Normal value
                    // Curve map               
                    Env.CurveMap = Convert.ToInt16(TMPdat[6]);
                    Env.SpLine1 = Convert.ToInt16(TMPdat[7]);
                    Env.SpLine2 = Convert.ToInt16(TMPdat[8]);
                    Env.SpLine3 = Convert.ToInt16(TMPdat[9]);
                    Env.SpLine4 = Convert.ToInt16(TMPdat[10]);
                    // The device sends a dot as its decimal separator, whatever the phone's locale.
                    Env.SpTot = float.Parse(TMPdat[11], System.Globalization.CultureInfo.InvariantCulture);

                    //additional parameter from new release
                    if (TMPdat.Length > 17)
                    {
                        // This branch handles 18 or more fields, the only layout that carries
                        // InitialForce at index 15 and places FwRev at index 16.
                        Env.DispMode = Convert.ToInt16(TMPdat[13]);     // Disp mode selection          //13
                        int IIRref = Convert.ToInt16(TMPdat[14]);       // Responce speed               //14
                        // Device codes 2, 4 and 10 map to Responce 3, 2 and 1; any other code maps
                        // to 0.
                        if (IIRref == 2)
                            Env.Responce = 3;
                        else if (IIRref == 4)
                            Env.Responce = 2;
                        else if (IIRref == 10)
                            Env.Responce = 1;
                        else Env.Responce = 0;

                        Env.InitialForce = Convert.ToInt16(TMPdat[15]);     // Min series Force            //15
                        Env.FwRev = TMPdat[16];
                    }
                    else  if (TMPdat.Length > 16)
                    {
                        // This branch handles exactly 17 fields; FwRev moves to index 15 and
                        // InitialForce keeps whatever value it had before.
                        Env.DispMode = Convert.ToInt16(TMPdat[13]);     // Disp mode selection          //13
                        int IIRref = Convert.ToInt16(TMPdat[14]);       // Responce speed               //14
                        if (IIRref == 2)
                            Env.Responce = 3;
                        else if (IIRref == 4)
                            Env.Responce = 2;
                        else if (IIRref == 10)
                            Env.Responce = 1;
                        else Env.Responce = 0;

                        Env.FwRev = TMPdat[15];
                    }
                    else if (TMPdat.Length > 15)
                    {

                        // This branch handles exactly 16 fields, which carry DispMode but no
                        // response code.
                        Env.DispMode = Convert.ToInt16(TMPdat[13]);     // Disp mode selection
                        Env.FwRev = TMPdat[14];
                        Env.Responce = 1;               // launca la 1 programmata solo la 0, mancano pero' sulla scheda i bit per modificarla
                        Env.InitialForce = 0;           // Not managed
                    }
                    else
                    {
                        // With 15 or fewer fields, FwRev is read from index 13; fewer than 14
                        // fields throws, and the catch block returns retOkNone.
                        Env.DispMode = 0;               // Not managed 
                        Env.Responce = 1;               // Not managed
                        Env.InitialForce = 0;           // Not managed
                        Env.FwRev = TMPdat[13];
                    }

                    // Fields already written before a failing conversion keep their new values,
                    // because the catch block does not undo them.
                    dataOut = 3;

                }

                else if (Data.StartsWith("DMP:"))    //ex 0103;0225;0359;0487 value in DMP
                {
                    // A DMP line only sets the return code; its values are not parsed into Env.
                    dataOut = 2;

                }
                else if (Data.StartsWith("* CoSA - r."))
                {
                    //  * CoSA - r.00 BOOTLOADER(ST7)
                    string[] TMPdat = Data.Split(new Char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting on '-' yields at least three segments only when the banner has a
                    // second dash, so a banner with only one dash sets Verified to false.
                    if (TMPdat.Length > 2)
                    { 
                        // The first character of the third segment chooses the frame format; any
                        // character other than '0' or '1' leaves Extended unchanged.
                        if (TMPdat[2].StartsWith('0') )
                            Env.Extended = false;
                        else if (TMPdat[2].StartsWith('1'))
                            Env.Extended = true;
                        // Substring(1) drops that first character and Trim removes the spaces, so
                        // a segment of "1 ABC " gives SerNum "ABC".
                        if (TMPdat[2].Length > 2)
                            Env.SerNum = (TMPdat[2].Substring(1)).Trim();
                        else Env.SerNum = "999999999";
                        Env.Verified = true;
                        dataOut = 5;
                    }
                    else
                        Env.Verified = false;

                    // Four or more segments also passed the check above, so a matching fourth
                    // segment replaces the return code 5 with 4.
                    if (TMPdat.Length > 3)
                    { 
                        if (TMPdat[3].Contains("Sam Example"))
                            dataOut = 4;
                    }
                }
                else if (Data != "")
                {
                    // Any text that matched no branch clears Verified, so a later banner is needed
                    // before Verified is true again.
                    Env.Verified = false;
                    dataOut = (int)retOut.retOkNone;
                }
            }
            catch {
                // Any exception, such as too few fields or text that will not convert, lands here.
                dataOut = (int)retOut.retOkNone;
            }
            return (dataOut);
        }
  
        /// <summary>
        /// Weights each spline value by its segment's width in tenths of the Xpos range and divides
        /// by 100. With the default Xpos of 0, 154, 512 and 870, the widths are 15.4, 35.8, 35.8
        /// and 13, which sum to 100, so four equal values of 50 return 50. Xpos[0] is not read.
        /// </summary>
        public float getSplineTot()
        {
            return ((Env.SpLine1 * (Env.Xpos[1] / 10f) +
                               Env.SpLine2 * ((Env.Xpos[2] - Env.Xpos[1]) / 10f) +
                               Env.SpLine3 * ((Env.Xpos[3] - Env.Xpos[2]) / 10f) +
                               Env.SpLine4 * (100 - Env.Xpos[3] / 10f)) / 100
                   );
        }
        /// <summary>
        /// Packs day into bits 0–4, month into bits 5–8, year into bits 9–15, hw into bits 16–19
        /// and cnt into bits 20–27. Each input is masked first, so a value too wide for its field
        /// wraps instead of spilling into the next field. Example: cnt 3, hw 2, year 5, month 4,
        /// day 9 gives 9 + 128 + 2560 + 131072 + 3145728 = 3279497.
        /// </summary>
        public uint BuildTracking(uint cnt, uint hw, uint year, uint month, uint day)
        {
            uint result = 0;
            result = result & (~(uint)251658240);
            result = result + (day & 31);                           // days
            result = result + (((month & 15)) << 5);           // month
            result = result + (((year & 127)) << 9);           // Year
            result = result + (((hw & 15)) << 16);             // Harware
            result = result + (((cnt & 255)) << 20);           // Counter value
            return result;
        }
        /// <summary>
        /// Reverses BuildTracking's layout with the same shifts and masks, so 3279497 decodes to
        /// day 9, month 4, year field 5, hw 2 and count 3.
        /// </summary>
        public string DecodeTrackingToString(uint sn)
        {
            uint d = sn & 31;
            uint m = (sn >> 5) & 15;
            uint Y = (sn >> 9) & 127;
            uint h = (sn >> 16) & 15;
            uint c = (sn >> 20) & 255;
            // The 7-bit year field is an offset from 2000, so fullYear can only fall between 2000
            // and 2127.
            int fullYear = 2000 + (int)Y;

            // The 5-bit mask already keeps the day at 31 or below, so this check only rejects a
            // day of 0 and months 0 and 13–15; the day is not checked against the length of its
            // month.
            if (d == 0 || m == 0 || m > 12)
                return "Invalid tracking code";

            return $"PN#{c} {d:D2}-{m:D2}-{fullYear} - HW{h}\r\n";
        }


    /// <summary>
    /// Holds the most recent values parsed by GetData, with one backing field behind each property;
    /// none of the setters check their values.
    /// </summary>
    public class Results
    {
        #region Class Parameter
            // Joystick parameters
            int trig;
            public int Trig
            {
                get { return trig; }
                set { trig = value; }
            }
            int trigC;
            public int TrigC
            {
                get { return trigC; }
                set { trigC = value; }
            }

            int abs;
            public int Abs
            {
                get { return abs; }
                set { abs = value; }
            }

            // Iout parameters

            int iOut;
            public int Out
            {
                get { return iOut; }
                set { iOut = value; }
            }

            int testOut;
            public int TestOut
            {
                get { return testOut; }
                set { testOut = value; }
            }

            int hrs;
            public int Hrs
            {
                get { return hrs; }
                set { hrs = value; }
            }

            int brake;
            public int Brake
            {
                get { return brake; }
                set { brake = value; }
            }

            // Pot Paramter

            int sns;
            public int SensPot
            {
                get { return sns; }
                set { sns = value; }
            }
            int brk;
            public int BrakePot
            {
                get { return brk; }
                set { brk = value; }
            }

            int crv;
            public int CurvePot
            {
                get { return crv; }
                set { crv = value; }
            }

            int thsMin;
            public int ThsMin
            {
                get { return thsMin; }

                set { thsMin = value; }
            }

            int thsMax;
            public int ThsMax
            {
                get { return thsMax; }

                set { thsMax = value; }
            }
            int iIRcoef;
            public int IIRcoef
            {
                get { return iIRcoef; }

                set { iIRcoef = value; }
            }

            int spLine1;
            public int SpLine1
            {
                get { return spLine1; }

                set { spLine1 = value; }
            }

            int spLine2;
            public int SpLine2
            {
                get { return spLine2; }

                set { spLine2 = value; }
            }

            int spLine3;
            public int SpLine3
            {
                get { return spLine3; }

                set { spLine3 = value; }
            }

            int spLine4;
            public int SpLine4
            {
                get { return spLine4; }

                set { spLine4 = value; }
            }


            float spTot;
            public float SpTot
            {
                get { return spTot; }
                set { spTot = value; }
            }
            /// <summary>
            /// These defaults are the spline breakpoints that getSplineTot reads. The getter
            /// returns this same array, so writing to an element through Xpos changes what later
            /// calls see.
            /// </summary>
            int[] xPos = new int[4] { 0, 154, 512, 870 };
            public int[] Xpos
            {
                get { return xPos; }
                set { xPos = value; }
            }


            int curveMap;
            public int CurveMap
            {
                get { return curveMap; }

                set { curveMap = value; }
            }


            /// <summary>
            /// Stays "0" until a version banner with a third segment arrives; a segment of two
            /// characters or fewer sets it to "999999999" instead.
            /// </summary>
            string myNum = "0";
            public string SerNum
            {
                get { return myNum; }
                set { myNum = value; }
            }
            string fwRev;
            public string FwRev
            {
                get { return fwRev; }
                set { fwRev = value; }
            }
            int dispMode;
            public int DispMode
            {
                get { return dispMode; }

                set { dispMode = value; }
            }

            int responce;
            public int Responce
            {
                get { return responce; }

                set { responce = value; }
            }

            int initialForce;
            public int InitialForce
            {
                get { return initialForce; }

                set { initialForce = value; }
            }
            bool extended;
            public bool Extended
            {
                get { return extended; }
                set { extended = value; }
            }

            /// <summary>
            /// Set true by a version banner with at least three dash-separated segments, and set
            /// false by a shorter banner or by any unrecognised line.
            /// </summary>
            bool verified;
            public bool Verified
            {
                get { return verified; }
                set { verified = value; }
            }
            bool viewBootloader;
            public bool ViewBootloader
            {
                get { return viewBootloader; }
                set { viewBootloader = value; }
            }

            //Monitor
            bool minbit;
            public bool MinBit
            {
                get { return minbit; }

                set { minbit = value; }
            }

            bool maxbit;
            public bool MaxBit
            {
                get { return maxbit; }

                set { maxbit = value; }
            }
        #endregion
        }
    }
}
