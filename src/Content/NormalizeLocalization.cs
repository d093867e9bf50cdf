/*
 * Fills gaps in localized display names so that each of twenty fixed lowercase culture codes has a
 * value. The static constructor sets the codes and builds the languages list. NormalizeLanguageSet
 * fills any missing or null entry in a hashtable with a default text. NormalizeLocalizedValues
 * turns a Value array into such a table and back. The category and category parameter methods run
 * it on their display name array, choose a single display name from it, and then recurse into
 * their nested parameters and subcategories.
 */
using System;
using System.Collections;

namespace CCServerProxies.Content
{
    /// <summary>
    /// Summary description for NormalizeLocalization.
    /// </summary>
    public class NormalizeLocalization
    {
        public static readonly string LANGUAGE_CS_CZ;
        public static readonly string LANGUAGE_DA_DK;
        public static readonly string LANGUAGE_DE_DE;
        public static readonly string LANGUAGE_EN_US;
        public static readonly string LANGUAGE_ES_ES;
        public static readonly string LANGUAGE_FI_FI;
        public static readonly string LANGUAGE_FR_FR;
        public static readonly string LANGUAGE_HU_HU;
        public static readonly string LANGUAGE_IT_IT;
        public static readonly string LANGUAGE_JA_JP;
        public static readonly string LANGUAGE_KO_KR;
        public static readonly string LANGUAGE_PL_PL;
        public static readonly string LANGUAGE_PT_BR;
        public static readonly string LANGUAGE_PT_PT;
        public static readonly string LANGUAGE_RU_RU;
        public static readonly string LANGUAGE_SL_SI;
        public static readonly string LANGUAGE_SV_SE;
        public static readonly string LANGUAGE_UK_UA;
        public static readonly string LANGUAGE_ZH_CN;
        public static readonly string LANGUAGE_ZH_TW;

		/// <summary>
		/// This count must match the number of codes added to languages, because
		/// NormalizeLocalizedValues compares array lengths against it.
		/// </summary>
		public static readonly int LANGUAGES_COUNT;
		public static ArrayList languages;

        static NormalizeLocalization()
        {
			LANGUAGE_CS_CZ = "cs-cz";
			LANGUAGE_DA_DK = "da-dk";
			LANGUAGE_DE_DE = "de-de";
			LANGUAGE_EN_US = "en-us";
			LANGUAGE_ES_ES = "es-es";
			LANGUAGE_FI_FI = "fi-fi";
			LANGUAGE_FR_FR = "fr-fr";
			LANGUAGE_HU_HU = "hu-hu";
			LANGUAGE_IT_IT = "it-it";
			LANGUAGE_JA_JP = "ja-jp";
			LANGUAGE_KO_KR = "ko-kr";
			LANGUAGE_PL_PL = "pl-pl";
			LANGUAGE_PT_BR = "pt-br";
			LANGUAGE_PT_PT = "pt-pt";
			LANGUAGE_RU_RU = "ru-ru";
			LANGUAGE_SL_SI = "sl-si";
			LANGUAGE_SV_SE = "sv-se";
			LANGUAGE_UK_UA = "uk-ua";
			LANGUAGE_ZH_CN = "zh-cn";
			LANGUAGE_ZH_TW = "zh-tw";

			LANGUAGES_COUNT = 20;
			languages = new ArrayList(LANGUAGES_COUNT);
			languages.Add(LANGUAGE_CS_CZ);
			languages.Add(LANGUAGE_DA_DK);
			languages.Add(LANGUAGE_DE_DE);
			languages.Add(LANGUAGE_EN_US);
			languages.Add(LANGUAGE_ES_ES);
			languages.Add(LANGUAGE_FI_FI);
			languages.Add(LANGUAGE_FR_FR);
			languages.Add(LANGUAGE_HU_HU);
			languages.Add(LANGUAGE_IT_IT);
			languages.Add(LANGUAGE_JA_JP);
			languages.Add(LANGUAGE_KO_KR);
			languages.Add(LANGUAGE_PL_PL);
			languages.Add(LANGUAGE_PT_BR);
			languages.Add(LANGUAGE_PT_PT);
			languages.Add(LANGUAGE_RU_RU);
			languages.Add(LANGUAGE_SL_SI);
			languages.Add(LANGUAGE_SV_SE);
			languages.Add(LANGUAGE_UK_UA);
			languages.Add(LANGUAGE_ZH_CN);
			languages.Add(LANGUAGE_ZH_TW);
		}

		public static void NormalizeLanguageSet(ref Hashtable allLanguages)
		{
			string defValue = string.Empty;
			// When en-us is present but null, the default stays string.Empty and no other value is
			// used, so every gap, en-us included, is filled with an empty string.
			if (allLanguages.ContainsKey(LANGUAGE_EN_US))
			{
				if (allLanguages[LANGUAGE_EN_US] != null)
					defValue = Convert.ToString(allLanguages[LANGUAGE_EN_US]);
			}
			else
			{
				// Hashtable gives no defined order, so without en-us the default is whichever
				// non-null value the enumeration reaches first.
				IEnumerator enm = allLanguages.Values.GetEnumerator();
				while(enm.MoveNext())
				{
					if (enm.Current != null)
					{
						defValue = (string)enm.Current;
						break;
					}
				}
			}


			// Only the twenty listed codes are filled; extra keys are left as they are, and keys
			// are matched case-sensitively.
			foreach (string lang in languages)
			{
				if ( !allLanguages.ContainsKey(lang) || allLanguages[lang] == null )
				{
					allLanguages[lang] = defValue;
				}
			}
		}

		private static void NormalizeLocalizedValues(ref Value[] vals)
		{
			// The check counts entries only, so any array of exactly twenty entries is returned
			// unchanged, whatever languages it holds.
			if (vals.Length != LANGUAGES_COUNT)
			{
				Hashtable tbl = new Hashtable();
				foreach (Value val in vals)
				{
					// Languages that are the same once lowercased, for example "EN-US" together
					// with "en-us", keep the last value given.
					tbl[val.lang.ToLowerInvariant()] = val.Value1;
				}

				// For example, a single entry "EN-US" = "Colour" becomes {"en-us": "Colour"}, and
				// the other nineteen codes are then set to "Colour", giving twenty entries.
				NormalizeLanguageSet(ref tbl);

				// The table holds more than twenty keys when extra languages were given, and all
				// of them are kept.
				vals = new Value[tbl.Count];
				// The rebuilt array follows the table's enumeration order, not the order of the
				// languages list.
				int i = 0;
				foreach (DictionaryEntry kvp in tbl)
				{
					vals[i] = new Value();
					vals[i].lang = (string)kvp.Key;
					vals[i++].Value1 = (string)kvp.Value;
				}
			}
		}

		public static void NormalizeCategoryLocalization(ref Category cat)
		{
			if (cat.DisplayName == null)
			{
				cat.DisplayName = new Value[0];
			}

			// An empty array grows to twenty entries here, so DisplayName[0] further down always
			// exists.
			NormalizeLocalizedValues(ref cat.DisplayName);

			if (cat.DisplayName1 == null)
			{
				foreach (Value val in cat.DisplayName)
				{
					// This comparison is exact and case-sensitive; after normalization the keys
					// are lowercase unless a twenty-entry array was passed through untouched.
					if (val.lang == LANGUAGE_EN_US)
					{
						cat.DisplayName1 = val.Value1;
						break;
					}
				}

				if (cat.DisplayName1 == null)
				{
					cat.DisplayName1 = cat.DisplayName[0].Value1;
				}
			}

			if (cat.CategoryParameter != null)
			{
				for (int i = 0; i < cat.CategoryParameter.Length; i++)
				{
					// Passing the array element by ref lets the call replace the parameter's
					// fields in place.
					NormalizeCategoryParameterLocalization(ref cat.CategoryParameter[i]);
				}
			}

			if (cat.Subcategories == null)
				return;

			for (int i = 0; i < cat.Subcategories.Length; i++)
			{
				NormalizeCategoryLocalization(ref cat.Subcategories[i]);
			}
		}

		/// <summary>
		/// Works like the category version, but it recurses through CategoryParameter1.
		/// </summary>
		public static void NormalizeCategoryParameterLocalization(ref CategoryParameter catParameter)
		{
			if (catParameter.DisplayName == null)
			{
				catParameter.DisplayName = new Value[0];
			}

			NormalizeLocalizedValues(ref catParameter.DisplayName);

			if (catParameter.DisplayName1 == null)
			{
				foreach (Value val in catParameter.DisplayName)
				{
					if (val.lang == LANGUAGE_EN_US)
					{
						catParameter.DisplayName1 = val.Value1;
						break;
					}
				}

				if (catParameter.DisplayName1 == null)
				{
					catParameter.DisplayName1 = catParameter.DisplayName[0].Value1;
				}
			}

			if (catParameter.CategoryParameter1 == null)
				return;

			for (int i = 0; i < catParameter.CategoryParameter1.Length; i++)
			{
				NormalizeCategoryParameterLocalization(ref catParameter.CategoryParameter1[i]);
			}
		}
    }
}
