/*
 * Generates and checks license-style keys written in a custom alphabet whose characters each carry
 * mBitsperchar bits. GenerateKey seeds a Mersenne Twister from a clock-based or given seed and
 * shuffles the alphabet with it. It then packs key length, option bits, custom flags and an
 * optional expiry date into characters, pads with random fill, and signs everything with MD5. The
 * signature also covers sorted user name=value pairs, and the hash is reduced to 16 alphabet
 * characters. ValidateKey reads the seed back, replays the same shuffle and draws, checks fill and
 * signature, then calls GenerateKey with the decoded settings and compares the whole key. Both
 * methods share the instance's option fields, flag list and user values, and the generator state
 * is static, so every instance draws from one sequence.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security;
using System.Security.Cryptography;

namespace SyteRix
{
    /// <summary>
    /// Results of ValidateKey, also kept in Registration_Info; negative values are failures, and
    /// KEY_STATUS_UNKNOWN is the state before any validation.
    /// </summary>
    public enum Reg_Enum : int
    {
         KEY_EXPIRED = -2,
         KEY_INVALID = -1,
         KEY_STATUS_UNKNOWN = 0,
         KEY_VALID = 1
    }

    /// <summary>
    /// The public option fields are read by GenerateKey, and ValidateKey overwrites them, mFlags
    /// and, for expiring keys, expires with values decoded from a key, so a validated instance can
    /// rebuild the same key.
    /// </summary>
    public class SyteRix
    {
        #region Private Generator Fields
        private const int FLAGIDX_KEY_HAS_EXPIRATION = 0;// Flag index 1 = flag 0 = 0x00001 Key has expiration date.
        private const int FLAGIDX_INPUT_IS_CASE_SENSITIVE = 1; // Flag index 2 = flag 1 = 0x00010 Input is case sensitive.
        private const int FLAGIDX_BIND_KEY_TO_MAC_ADDRESS = 2; // Flag index 3 = flag 2 = 0x00100 Key will not be valid on another machine.
        private const int FLAGIDX_SITE_LICENSE = 3; // Flag index 4 = flag 3 = 0x01000 Site License mode.
        /// <summary>
        /// Only sizes the generator-flag field: ceil(3 / 5) = 1 character with the default
        /// alphabet, and one five-bit character also holds the four flags that are packed.
        /// </summary>
        private const int mNumGeneratorFlags = 3;
        /// <summary>
        /// floor(log2(alphabet length)); recomputed by the constructor, the ValidCharacters setter
        /// and at the start of GenerateKey and ValidateKey.
        /// </summary>
        private short mBitsperchar = 0;
        /// <summary>
        /// 32 characters, so 5 bits each; its order matters because it is sorted and then shuffled
        /// during key work.
        /// </summary>
        private string mValidChars = "ABCDEFGHJKMNPQRSTUVWXY0123456789";// Removed unused I, L, O, Z.
        public bool KeyHasExpiration = false;
        public bool InputIsCaseSensitive = false;
        public bool BindKeyToMACAddress = false;
        public bool SiteLicense = false;
        /// <summary>
        /// GenerateKey encodes it only when KeyHasExpiration is set and it is not
        /// DateTime.MinValue; ValidateKey sets it to 23:59:59 of the decoded day.
        /// </summary>
        public DateTime expires;
        public Reg_Enum Registration_Info;
        /// <summary>
        /// name=value pairs that are hashed into the signature but never stored in the key, so
        /// validation needs the same pairs; "mac" and "hostname" are managed by the site-license
        /// and MAC-binding logic.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> mUserValues =
            new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Custom flag bits, index 0 least significant, stored as ints 0 and 1 and read through
        /// Convert.ToBoolean.
        /// </summary>
        private System.Collections.ArrayList mFlags = new System.Collections.ArrayList();
        #endregion

        #region Mersenne Twister Private data
        const ulong N = 624;                 /* length of state vector */
        const ulong M = (397);                /* a period parameter */
        const ulong MATRIX_A = 0x9908b0dfUL;        /* constant vector a */
        const ulong UPPER_MASK = 0x80000000UL;    /* most significant w-r bits */
        const ulong LOWER_MASK = 0x7fffffffUL;    /* least significant r bits */
        const uint DEFAULT_SEED = 4357U;
        /// <summary>
        /// Static, so every instance shares one generator state; words are kept to 32 bits by
        /// masking.
        /// </summary>
        static ulong[] mt = new ulong[N + 1]; /* the array for the state vector  */
        /// <summary>
        /// Read position in mt: N + 1 marks an unseeded state, and N or more means the next draw
        /// regenerates the whole block.
        /// </summary>
        static ulong mti = (N + 1); /* mti==N+1 means mt[N] is not initialized */
        #endregion

        public SyteRix()
        {
            Registration_Info = Reg_Enum.KEY_STATUS_UNKNOWN;
            mValidChars = "ABCDEFGHJKMNPQRSTUVWXY0123456789";
            // With the 32-character default this gives 5.
            mBitsperchar = (short)Math.Floor(Math.Log(mValidChars.Length, 2));
        }

        #region Private Generator Methods
        /// <summary>
        /// Decodes characters as base-2^mBitsperchar digits, most significant first, each digit
        /// being the character's index in the current alphabet; with the sorted default alphabet
        /// "21" gives (2 &lt;&lt; 5) | 1 = 65. Bits shifted past 32 are lost.
        /// </summary>
        private int CharsAsInt(string s)
        {
            int retval = 0;
            for (int i = 0, len = s.Length; i < len; i++)
            {
                char c = s[i];
                retval = retval << mBitsperchar | mValidChars.IndexOf(c);
            }
            return retval;
        }

        /// <summary>
        /// Same decoding into an unsigned value, used for the 7-character seed: 7 × 5 = 35 bits,
        /// but a seed from UIntAsChars has only 32 significant bits, so its first character is 0–3
        /// and the shifts lose nothing.
        /// </summary>
        private uint CharsAsUInt(string s)
        {
            uint retval = 0;
            for (int i = 0, len = s.Length; i < len; i++)
            {
                char c = s[i];
                retval = retval << mBitsperchar | Convert.ToUInt32(mValidChars.IndexOf(c));
            }
            return retval;
        }

        private string IntAsChars(int value)
        {
            return IntAsChars(value, -1);
        }

        /// <summary>
        /// Takes the low digit first and prepends it, so 65 becomes "21" with the sorted default
        /// alphabet; zero or negative values yield an empty string before padding.
        /// </summary>
        private string IntAsChars(int value, int zeropad)
        {
            string retval = "";
            while (value > 0)
            {
                // Mask of the low mBitsperchar bits, 31 for five bits.
                int index = value & ((int)Math.Pow(2, mBitsperchar) - 1);
                value >>= mBitsperchar;
                retval = mValidChars[index] + retval;
            }
            // Padding uses the alphabet's first character, which decodes to digit 0 and keeps the
            // value; it only lengthens, so a value needing more characters than zeropad keeps them
            // all.
            if (-1 != zeropad)
            {
                while (retval.Length < zeropad)
                {
                    retval = mValidChars[0] + retval;
                }
            }
            return retval;
        }

        private string UIntAsChars(uint value)
        {
            return UIntAsChars(value, -1);
        }

        /// <summary>
        /// Unsigned counterpart of IntAsChars for seeds above int.MaxValue; a 32-bit seed with
        /// five-bit digits needs at most ceil(32 / 5) = 7 characters.
        /// </summary>
        private string UIntAsChars(uint value, int zeropad)
        {
            string retval = "";
            while (value > 0)
            {
                uint index = value & Convert.ToUInt32(Math.Pow(2, mBitsperchar) - 1);
                value >>= mBitsperchar;
                retval = mValidChars[Convert.ToInt32(index)] + retval;
            }
            if (-1 != zeropad)
            {
                while (retval.Length < zeropad)
                {
                    retval = mValidChars[0] + retval;
                }
            }
            return retval;
        }


        //
        // Takes the chars and adds them to the destination ArrayList, with one element per bit.
        //
        private void GetFlags(string chars, ref ArrayList destination)
        {
            // This value is the int that corresponds to the characters in the given string.
            int val = CharsAsInt(chars);
            // One entry per encoded bit, e.g. 5 entries for one character.
            while (destination.Count < mBitsperchar * chars.Length)
            {
                destination.Add(false);
            }
            for (int i = 0, len = destination.Count; i < len; ++i)
            {
                // Bits go in least significant first; val & 1 stores an int 0 or 1, not a bool.
                destination[i] = val & 1;
                val >>= 1; // move to next bit in val
            }
        }

        /// <summary>
        /// Packs the list into one integer, index 0 as the least significant bit, then encodes it:
        /// [true, false, true, false] gives 5, one character. With zeropad -1 it pads to ceil(count
        /// / mBitsperchar) characters.
        /// </summary>
        private string MakeFlagChars(ArrayList source, int zeropad)
        {
            int val = 0;
            for (int i = source.Count - 1; i >= 0; --i)
            {
                val <<= 1;
                if (Convert.ToBoolean(source[i]))
                    val |= 1;
            }
            int numbytes = (int)Math.Ceiling((double)source.Count / mBitsperchar);
            return IntAsChars(val, ((-1 == zeropad) ? numbytes : zeropad));
        }

        /// <summary>
        /// Removes and returns the first num characters of s; if s is too short it returns an empty
        /// string and leaves s unchanged.
        /// </summary>
        private string StripChars(ref string s, int num)
        {
            if (num > s.Length)
            {
                return "";
            }
            string retval = s.Substring(0, num);
            s = s.Substring(num, s.Length - num);
            return retval;
        }

        //
        // The 'valid' chars are going to be cleaned up before anything else happens.
        // Get this into some form of normality.
        //
        private void SortValidChars()
        {
            int length = mValidChars.Length;
            ArrayList values = new ArrayList();
            for (int i = 0; i < mValidChars.Length; ++i)
            {
                values.Add(mValidChars[i]);
            }
            // Boxed chars compare by code point, so the default alphabet becomes
            // "0123456789ABCDEFGHJKMNPQRSTUVWXY" whatever order it was given in; generator and
            // validator both start from this order.
            values.Sort();
            mValidChars = "";
            foreach (char character in values)
            {
                mValidChars += character;
            }
        }

        //
        // This function will iterate the valid chars and switch them all around
        // in order to make different keys required.
        //
        private void StirValidChars()
        {
            char[] chars = mValidChars.ToCharArray();
            ArrayList fromlist = new ArrayList();
            int i;
            for (i = 0; i < mValidChars.Length; ++i)
            {
                fromlist.Add(mValidChars[i]);
            }

            ArrayList newlist = new ArrayList();

            // Each step draws a position among the remaining characters and moves that character
            // to the new list, giving a permutation fixed by the generator state; it uses exactly
            // one draw per alphabet character, which the validator relies on to replay the fill.
            for (i = 0; i < mValidChars.Length; ++i)
            {
                // The 32-bit draw is reinterpreted as a signed int and made positive before the
                // modulo picks a remaining index.
                int num = Math.Abs((int)MT_RandInt32());
                int curindex = num % fromlist.Count;
                newlist.Add(fromlist[curindex]);
                fromlist.RemoveAt(curindex);
            }
            mValidChars = "";
            foreach (char character in newlist)
            {
                mValidChars += character;
            }
        }
        #endregion

        #region Public Generator / Validator Methods
        public bool Flag(int flagnum)
        {
            // Indices past the end read as false.
            return flagnum < mFlags.Count && Convert.ToBoolean(mFlags[flagnum]);
        }

        public void Flag(int flagnum, bool value)
        {
            // Pads with 0 entries up to flagnum and then appends, so on an empty list Flag(2,
            // true) gives [0, 0, 1] with the value at index 2.
            while (mFlags.Count < flagnum)
            {
                mFlags.Add(0);
            }
            mFlags.Add(Convert.ToInt32(value));
        }

        public int FlagCount()
        {
            return mFlags.Count;
        }

        public void ClearFlags()
        {
            mFlags.Clear();
        }

        public string ValidCharacters
        {
            set
            {
                mValidChars = value;
                // Only the first 2^mBitsperchar characters can appear in encoded fields: 10
                // characters give 3 bits, so encoded digits use 8 of them while fill and hash use
                // all 10.
                mBitsperchar = (short)Math.Floor(Math.Log(mValidChars.Length, 2));
            }
            get { return mValidChars; }
        }

        public void SetUserValue(string key, string value)
        {
            mUserValues[key] = value;
        }

        public void ClearUserValues()
        {
            mUserValues.Clear();
        }

        public int BitsPerCharacter() { return mBitsperchar; }

        public string GenerateKey(int length)
        {
            return GenerateKey(length, 0);
        }

        public string GenerateKey(int length, uint RandSeed)
        {
            mBitsperchar = (short)Math.Floor(Math.Log(mValidChars.Length, 2));
            SortValidChars(); // Get the validChars string into a standard format.

            // Finish the seeding process and serialize the seed value.
            if (0 == RandSeed) {
                // A zero seed means take one from the clock: the low 32 bits of the current tick
                // count.
                DateTime currtime = DateTime.Now;
                RandSeed = (uint)(currtime.Ticks & uint.MaxValue);
            }
            // Do the randomization of the key here,
            MT_Init(RandSeed);

            // Written with the sorted alphabet before the shuffle, so the validator can read it
            // without knowing the shuffle; 7 characters with 5 bits.
            string keyrandchars = UIntAsChars(RandSeed, (int)Math.Ceiling(32.0 / (double)mBitsperchar));

            // This modifies the database of valid characters.
            StirValidChars();

            // Generate the other chars of the key.
            string keylengthchars = IntAsChars(length, 2);
            // Like the key length just above, the flag fields use the shuffled alphabet; ceil(3 /
            // 5) gives one character for the flag length.
            int flaglenchars = (int)Math.Ceiling(mNumGeneratorFlags / (double)mBitsperchar);
            string flaglenchar = IntAsChars(flaglenchars, 1);

            ArrayList m_flags = new ArrayList();
            // A site license never binds to a MAC and drops any mac or hostname pairs, so those
            // values stay out of the signature; ValidateKey does the same when it reads the
            // site-license bit.
            if (SiteLicense) { // Site licenses are tied to hostname.
                BindKeyToMACAddress = false;
                if (mUserValues.ContainsKey("mac"))
                    mUserValues.Remove("mac");
                if (mUserValues.ContainsKey("hostname"))
                    mUserValues.Remove("hostname");
            }
            // Bit order matches the FLAGIDX constants and the order ValidateKey reads them back.
            m_flags.Add(Convert.ToBoolean(KeyHasExpiration));
            m_flags.Add(Convert.ToBoolean(InputIsCaseSensitive));
            m_flags.Add(Convert.ToBoolean(!SiteLicense && BindKeyToMACAddress));
            m_flags.Add(Convert.ToBoolean(SiteLicense));
            string flagschars = MakeFlagChars(m_flags, flaglenchars);

            // When binding to a MAC, the local address joins the signed pairs unless a mac value
            // was supplied.
            if (BindKeyToMACAddress && !mUserValues.ContainsKey("mac")) { // This will not replace existing values.
                mUserValues["mac"] = GetMAC();
            }

            // optimize these flags!
            while (mFlags.Count > 0 && !Convert.ToBoolean(mFlags[mFlags.Count - 1]))
            {
                mFlags.RemoveAt(mFlags.Count - 1);
            }
            // Trailing false flags were trimmed so this field is as short as possible: 7 flags
            // with 5 bits need ceil(7 / 5) = 2 characters, and no flags give a length digit of 0
            // and an empty field.
            int validlength = (int)Math.Ceiling((double)mFlags.Count / (double)mBitsperchar);
            string validlengthchars = (IntAsChars(validlength, 1));
            string validcharschars = (MakeFlagChars(mFlags, validlength));

            string expyearchars = "";
            string expmonthchars = "";
            string expdaychars = "";
            // Year offset from 2000, month and day take one character each; a five-bit character
            // holds 0–31, enough for any month or day and for years 2000–2031.
            if (KeyHasExpiration && (DateTime.MinValue != this.expires))
            {
                expyearchars = IntAsChars(expires.Year - 2000, 1);
                expmonthchars = IntAsChars(expires.Month, 1);
                expdaychars = IntAsChars(expires.Day, 1);
            }

            // Fill takes whatever length is left after all fields, the 16 hash characters and the
            // 2-character trailer. With length 40, no expiry and no custom flags: 40 − 7 − 2 − 1 −
            // 1 − 1 − 16 − 2 = 10 fill characters.
            int fillcount = length
                            - keyrandchars.Length
                            - keylengthchars.Length
                            - flaglenchar.Length
                            - flagschars.Length
                            - validlengthchars.Length
                            - validcharschars.Length
                            - expyearchars.Length
                            - expmonthchars.Length
                            - expdaychars.Length
                            - 16 //md5 hash
                            - 2;
            string fill = "";
            for (int i = 1; i <= fillcount; ++i)
            {
                // Drawn right after the shuffle, so the validator can regenerate the fill from the
                // seed alone.
                int num = Math.Abs((int)MT_RandInt32());
                fill += mValidChars[num % mValidChars.Length];
            }

            // key signer
            int numpairs = mUserValues.Count + 1;
            // The pair count plus one is hashed with the pairs, never stored in the key.
            string numpairschars = IntAsChars(numpairs, 1);
            ArrayList pairkeys = new ArrayList();
            foreach (KeyValuePair<string, string> pair in mUserValues)
            {
                pairkeys.Add(pair.Key);
            }
            // Sorted keys make the joined string, e.g. "a=1&b=2", independent of dictionary order.
            pairkeys.Sort();
            string pairschars = "";
            if (pairkeys.Count > 0)
            {
                foreach (string pairkey in pairkeys)
                {
                    pairschars += pairkey + "=" + mUserValues[pairkey] + "&";
                }
                pairschars = pairschars.Substring(0, pairschars.Length - 1);
            }

            // Unless case-sensitive, names and values are lowercased, so validation ignores their
            // case.
            if (!InputIsCaseSensitive)
            {
                pairschars = pairschars.ToLower();
            }

            // Every field after the hash; its length goes into the 2-character trailer so
            // ValidateKey can cut the block off.
            string checkvalue = keyrandchars
                                + keylengthchars
                                + flaglenchar
                                + flagschars
                                + validlengthchars
                                + validcharschars
                                + expyearchars
                                + expmonthchars
                                + expdaychars;

            MD5 md5 = MD5.Create();
            string keytocheck = fill + checkvalue + numpairschars + pairschars;
            byte[] bytes = new byte[keytocheck.Length];
            for (int i = 0; i < keytocheck.Length; ++i)
            {
                // Each UTF-16 character contributes only its low byte to the hashed data.
                bytes[i] = (byte)keytocheck[i];
            }
            byte[] hash = md5.ComputeHash(bytes);
            string hashstring = "";
            for (int i = 0; i < 16; ++i)
            {
                int num = (int)hash[i];
                // Each hash byte maps to an alphabet character by remainder; with 32 characters,
                // 256 divides evenly.
                hashstring += mValidChars[num % mValidChars.Length];
            }

            // Re-sort the valid chars to make everything match on validation.
            SortValidChars();

            // Written with the sorted alphabet, since ValidateKey reads it before it knows the
            // seed; in the example above the field block is 12 characters.
            string validlengthchars2 = IntAsChars(checkvalue.Length, 2);
            // Layout: fill, 16 hash characters, seed, key length, flag length and flags,
            // custom-flag length and flags, optional expiry, trailer.
            string retval = fill + hashstring
                                + keyrandchars
                                + keylengthchars
                                + flaglenchar
                                + flagschars
                                + validlengthchars
                                + validcharschars
                                + expyearchars
                                + expmonthchars
                                + expdaychars
                                + validlengthchars2;

            MT_RandInt32(); // to help verification
            return retval;
        }

        public string GetMAC()
        {
            System.Net.NetworkInformation.NetworkInterface[] ifaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            // Takes the first interface the system lists; PhysicalAddress.ToString gives hex
            // digits without separators.
            return ifaces[0].GetPhysicalAddress().ToString();
        }

        public string GetHostname()
        {
            return System.Environment.MachineName.ToString();
        }

        /// <summary>
        /// Sets and returns Registration_Info. mUserValues must already hold the pairs used at
        /// generation, since they exist only inside the signature.
        /// </summary>
        public Reg_Enum ValidateKey(string key)
        {
            string origionalkey = key;
            mFlags.Clear();
            string newkey = "";
            for (int i = 0, len = key.Length; i < len; ++i)
            {
                // Characters outside the alphabet are dropped, including lowercase letters and
                // separators.
                if ('\r' != key[i] && '\n' != key[i]
                    && System.Linq.Enumerable.Contains(mValidChars, key[i]))
                {
                    newkey += key[i];
                }
            }
            key = newkey;
            if (key.Length < 2)
            {
                Registration_Info = Reg_Enum.KEY_INVALID;
                return Registration_Info;
            }
            mBitsperchar = (short)Math.Floor(Math.Log(mValidChars.Length, 2));
            SortValidChars(); // Get the validChars string into a standard format.


            // The trailer, decoded with the sorted alphabet, gives the length of the field block,
            // e.g. 12.
            string validlengthchars = key.Substring(key.Length - 2, 2);
            int validlength = CharsAsInt(validlengthchars);

            key = key.Substring(0, key.Length - 2); // cut off validlengthchars

            if (key.Length < validlength)
            {
                Registration_Info = Reg_Enum.KEY_INVALID;
                return Registration_Info;
            }

            // validkey now holds the field block, while key keeps the fill and the 16 hash
            // characters.
            string validkey = key.Substring(key.Length - validlength, validlength);

            key = key.Substring(0, key.Length - validlength); // cut off validkey

            int keyrandlength = (int)Math.Ceiling(32.0 / mBitsperchar);
            // The seed is read with the sorted alphabet, then the generator is reseeded and the
            // alphabet shuffled as GenerateKey did, so the remaining fields decode with the same
            // permutation.
            string keyrandkeychars = StripChars(ref validkey, keyrandlength);
            uint keyrandkeyUInt = CharsAsUInt(keyrandkeychars);

            MT_Init(keyrandkeyUInt);

            StirValidChars();

            string keylengthkeychars = StripChars(ref validkey, 2);
            int keylengthkeyInt = CharsAsInt(keylengthkeychars);

            // Compared with the unfiltered input, so characters dropped above still count toward
            // the length.
            if (keylengthkeyInt != origionalkey.Length)
            {
                Registration_Info = Reg_Enum.KEY_INVALID;
                return Registration_Info;
            }

            string flaglenkeychar = StripChars(ref validkey, 1);
            int flaglenkey = CharsAsInt(flaglenkeychar);
            string flagsstring = StripChars(ref validkey, flaglenkey);

            ArrayList temparr = new ArrayList();
            GetFlags(flagsstring, ref temparr); // turns the flagsstring into bits in temparr
            // The first four decoded bits are the option flags in the order GenerateKey packed
            // them.
            KeyHasExpiration = temparr.Count >= 0 && Convert.ToBoolean(temparr[0]);
            InputIsCaseSensitive = temparr.Count >= 1 && Convert.ToBoolean(temparr[1]);
            BindKeyToMACAddress = temparr.Count >= 2 && Convert.ToBoolean(temparr[2]);
            SiteLicense = temparr.Count >= 3 && Convert.ToBoolean(temparr[3]);

            // Mirrors GenerateKey: a site license removes mac and hostname pairs, and a MAC-bound
            // key adds the local MAC unless one was given, so the hashed pairs line up.
            bool keycontainsmac = mUserValues.ContainsKey("mac"); // save if it does or not
            if (SiteLicense) { // Site licenses are tied to hostname.
                BindKeyToMACAddress = false;
                if (mUserValues.ContainsKey("mac"))
                    mUserValues.Remove("mac");
                if (mUserValues.ContainsKey("hostname"))
                    mUserValues.Remove("hostname");
            } else if (BindKeyToMACAddress && !keycontainsmac) { // if key uses mac and doesn't contain it
                mUserValues["mac"] = GetMAC();
            }

            string validlengthkeychar = StripChars(ref validkey, 1);
            int validlengthkey = CharsAsInt(validlengthkeychar);
            string validkeykeychars = StripChars(ref validkey, validlengthkey);
            // Custom flags return to mFlags as 0/1 ints, where the Flag(int) getter reads them.
            GetFlags(validkeykeychars, ref mFlags);

            string expyear = "";
            string expmonth = "";
            string expday = "";
            if (KeyHasExpiration)
            {
                expyear = StripChars(ref validkey, 1);
                expmonth = StripChars(ref validkey, 1);
                expday = StripChars(ref validkey, 1);
                int year = 2000 + CharsAsInt(expyear);
                // Month and day below 1 are raised to 1 so the DateTime constructor accepts them.
                int month = Math.Max(1, CharsAsInt(expmonth));
                int day = Math.Max(1, CharsAsInt(expday));
                expires = new DateTime(year, month, day, 23, 59, 59);

                DateTime now = DateTime.Now;
                // Expiry is recorded but checking continues, so an expired key must still pass the
                // signature and rebuild tests.
                if (now.Ticks > expires.Ticks)
                { // Key has expired.
                    Registration_Info = Reg_Enum.KEY_EXPIRED;
                }
            }

            // What is left is fill followed by 16 hash characters; fewer than 16 cannot be a key.
            int fill = key.Length - 16;
            if (fill < 0)
            {
                Registration_Info = Reg_Enum.KEY_INVALID;
                return Registration_Info;
            }
            string fillkey = key.Substring(0, fill);  // From this we will drop off the md5 hash.
            string md5hashkey = key.Substring(key.Length - 16, 16);

            int numpairs = 1 + mUserValues.Count;
            // Matches GenerateKey's padded form because numpairs is at least 1.
            string numpairschars = IntAsChars(numpairs);

            ArrayList pairkeys = new ArrayList();
            foreach (KeyValuePair<string, string> pair in mUserValues)
            {
                pairkeys.Add(pair.Key);
            }
            pairkeys.Sort();
            string pairschars = "";
            if (pairkeys.Count > 0)
            {
                foreach (string pairkey in pairkeys)
                {
                    pairschars += pairkey + "=" + mUserValues[pairkey] + "&";
                }
                pairschars = pairschars.Substring(0, pairschars.Length - 1);
            }

            InputIsCaseSensitive = Convert.ToBoolean(temparr[1]);
            if (!InputIsCaseSensitive)
            {
                pairschars = pairschars.ToLower();
            }

            // Rebuilt in GenerateKey's order: fill, fields, pair count, pairs.
            string hashtocheck = fillkey
                             + keyrandkeychars
                             + keylengthkeychars
                             + flaglenkeychar
                             + flagsstring
                             + validlengthkeychar
                             + validkeykeychars
                             + expyear
                             + expmonth
                             + expday
                             + numpairschars + pairschars;

            string fillcheck = "";
            // After the shuffle the generator is at the same point as when GenerateKey drew the
            // fill, so the same seed must yield the same characters.
            for (int i = 1; i <= fill; ++i)
            {
                int num = Math.Abs((int)MT_RandInt32());
                fillcheck += mValidChars[num % mValidChars.Length];
            }

            if (fillcheck != fillkey)
            {
                Registration_Info = Reg_Enum.KEY_INVALID;
                return Registration_Info;
            }

            MD5 md5 = MD5.Create();
            byte[] bytes = new byte[hashtocheck.Length];
            for (int i = 0; i < hashtocheck.Length; ++i)
            {
                bytes[i] = (byte)hashtocheck[i];
            }
            byte[] hash = md5.ComputeHash(bytes);

            string md5checkresult = "";
            // Same byte-to-character mapping as GenerateKey, with the shuffled alphabet still in
            // place.
            for (int i = 0; i < 16; ++i)
            {
                int num = (int)hash[i];
                md5checkresult += mValidChars[num % mValidChars.Length];
            }

            if (md5checkresult != md5hashkey)
            {
                Registration_Info = Reg_Enum.KEY_INVALID;
                return Registration_Info;
            }

            // Rebuilds the whole key from the decoded settings and seed and compares it with the
            // raw input; this call also leaves the alphabet sorted again.
            string newkey2 = GenerateKey(origionalkey.Length, keyrandkeyUInt);

            if (newkey2 == origionalkey)
            {
                // A key that passes every check but has expired still reports KEY_EXPIRED.
                if (Registration_Info == Reg_Enum.KEY_EXPIRED)
                { // Key has expired, but was valid according to key check.
                    return Registration_Info;
                }
                Registration_Info = Reg_Enum.KEY_VALID;
                return Registration_Info;
            }
            Registration_Info = Reg_Enum.KEY_INVALID;
            return Registration_Info;
        }
        #endregion

        #region Mersenne Twister (MT) Methods
        /// <summary>
        /// initializes mt[N] with a seed
        /// </summary>
        public void MT_Init(ulong s)
        {
            // Only the low 32 bits of the seed are used; each later word comes from the previous
            // one and its index, masked to 32 bits because ulong arithmetic is wider. The loop
            // ends with mti = N, so the next draw rebuilds the block.
            mt[0] = s & 0xffffffffUL;
            for (mti = 1; mti < N; mti++) {
                mt[mti] = (1812433253 * (mt[(mti - 1)] ^ (mt[(mti - 1)] >> 30)) + mti);
                mt[mti] &= 0xffffffffUL;
            }
        }

        private void MT_InitByArray(ulong[] init_key, ulong key_length)
        {
            ulong i, j, k;
            MT_Init(19650218);
            i = 1;
            j = 0;
            // Mixes the key words into the state over max(N, key_length) steps, cycling through
            // the key and wrapping the state index from N − 1 back to 1 with mt[0] copied from the
            // last word.
            k = (N > key_length ? N : key_length);
            for (; k > 0; k--) {
                mt[i] = (mt[i] ^ ((mt[(i - 1)] ^ (mt[(i - 1)] >> 30)) * 1664525))
                    + init_key[j] + j; /* non linear */
                mt[i] &= 0xffffffffUL; /* for WORDSIZE > 32 machines */
                i++; j++;
                if (i >= N) { mt[0] = mt[N - 1]; i = 1; }
                if (j >= key_length) j = 0;
            }
            // A second pass of N − 1 steps mixes the state again without the key.
            for (k = N - 1; k > 0; k--) {
                mt[i] = (mt[i] ^ ((mt[(i - 1)] ^ (mt[(i - 1)] >> 30)) * 1566083941)) - i; /* non linear */
                mt[i] &= 0xffffffffUL; /* for WORDSIZE > 32 machines */
                i++;
                if (i >= N) { mt[0] = mt[N - 1]; i = 1; }
            }

            mt[0] = UPPER_MASK; /* MSB is 1; assuring non-zero initial array */
        }

        /// <summary>
        /// generates a random number on [0,0x7fffffff]-interval
        /// </summary>
        private long MT_RandInt31()
        {
            return (long)MT_RandInt32() >> 1;
        }

        /// <summary>
        /// RandReal1 spans [0, 1] inclusive, RandReal2 [0, 1), and RandReal3 (0, 1) by centring
        /// each integer with +0.5.
        /// </summary>
        private double MT_RandReal1()
        {
            return MT_RandInt32() * (1.0 / 4294967295.0);
            /* divided by 2^32-1 */
        }

        private double MT_RandReal2()
        {
            return MT_RandInt32() * (1.0 / 4294967296.0);
            /* divided by 2^32 */
        }

        private double MT_RandReal3()
        {
            return (((double)MT_RandInt32()) + 0.5) * (1.0 / 4294967296.0);
            /* divided by 2^32 */
        }

        private double MT_Rand53Bit()
        {
            // Keeps 27 bits of one draw and 26 of the next and joins them as a 53-bit fraction: a
            // × 2^26 + b over 2^53 lies in [0, 1).
            ulong a = (MT_RandInt32() >> 5), b = (MT_RandInt32() >> 6);
            return (a * 67108864.0 + b) * (1.0 / 9007199254740992.0);
            /* divided by 2^53 */
        }


        /// <summary>
        /// Generates a random number on the interval [0,0xffffffff] using the Mersenne Twester algorithim.
        /// </summary>
        /// <returns>A random number between 0 and 0xffffffff.</returns>
        public ulong MT_RandInt32()
        {
            ulong y;
            // Indexing by y's low bit picks 0 or MATRIX_A without a branch.
            ulong[] mag01 = new ulong[2];

            mag01[0] = 0x0UL;
            mag01[1] = MATRIX_A;
            /* mag01[x] = x * MATRIX_A  for x=0,1 */

            if (mti >= N) { /* generate N words at one time */
                // An unseeded state falls back to seed 5489.
                if (mti == (N + 1))   /* if MT_Init() has not been called, */
                    MT_Init(5489); /* a default initial seed is used */

                ulong kk = 0;
                // Three loops because word kk mixes with word kk + M: the first N − M words read
                // ahead, the next read words already rebuilt in this pass, and the last word wraps
                // to word 0.
                for (; kk < N - M; ++kk) {
                    y = (mt[kk] & UPPER_MASK) | (mt[kk + 1] & LOWER_MASK);
                    mt[kk] = mt[kk + M] ^ (y >> 1) ^ mag01[y & (ulong)0x1];
                }
                for (; kk < N - 1; ++kk) {
                    y = (mt[kk] & UPPER_MASK) | (mt[kk + 1] & LOWER_MASK);
                    mt[kk] = mt[kk - (N - M)] ^ (y >> 1) ^ mag01[y & (ulong)0x1];
                }
                y = (mt[(N - 1)] & UPPER_MASK) | (mt[0] & LOWER_MASK);
                mt[(N - 1)] = mt[(M - 1)] ^ (y >> 1) ^ mag01[y & (ulong)0x1];

                mti = 0;
            }

            y = mt[mti++];
            // Tempering shifts and masks spread the bits of the state word; the result stays
            // within 32 bits.
            y ^= y >> 11;
            y ^= (y << 7) & 0x9d2c5680UL;
            y ^= (y << 15) & 0xefc60000UL;
            y ^= y >> 18;

            return y;
        }

        /// <summary>
        /// Returns a value in lo..hi inclusive: for lo 1 and hi 6, len is 6, the remainder lies in
        /// −5..5, its absolute value in 0..5, giving 1..6.
        /// </summary>
        private int RandomRange(int lo, int hi)
        {
            int num = (int)MT_RandInt32();
            int len = hi - lo + 1;
            return Math.Abs(num % len) + lo;
        }
        #endregion
    }
}
