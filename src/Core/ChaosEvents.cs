/*
 * Holds the data for chaos events: ChaosChances carries good, neutral and bad percentages, and
 * ChaosEventDefinition keeps each event's type, polarity, Russian and English texts, color and
 * sound.
 */
using System;
using UnityEngine;
using RoR2;

namespace ItemRoulette.Core
{
    public struct ChaosChances
    {
        public float GoodPercent;
        public float NeutralPercent;
        public float BadPercent;

        public ChaosChances(float good, float neutral, float bad)
        {
            GoodPercent = good;
            NeutralPercent = neutral;
            BadPercent = bad;
        }
    }

    public class ChaosEventDefinition
    {
        public ChaosEventType Type { get; set; }
        public ChaosPolarity Polarity { get; set; }

        public string TitleRu { get; set; } = "";
        public string TitleEn { get; set; } = "";

        public string DescriptionRu { get; set; } = "";
        public string DescriptionEn { get; set; } = "";

        public string Title
        {
            // The localization token is built from the enum name of Type, and the stored Russian
            // and English texts are passed along with it.
            get => Localization.Get($"ITEMROULETTE_CHAOS_{Type}_TITLE", TitleRu, TitleEn);
            // Setting the property writes one text to both languages.
            set { TitleRu = value; TitleEn = value; }
        }

        public string Description
        {
            get => Localization.Get($"ITEMROULETTE_CHAOS_{Type}_DESC", DescriptionRu, DescriptionEn);
            set { DescriptionRu = value; DescriptionEn = value; }
        }

        public void SetDescriptionFromToken(string token, params object[] args)
        {
            // The same token and arguments are formatted once for each language.
            SetDescription(Localization.FormatForLang("ru", token, args), Localization.FormatForLang("en", token, args));
        }

        public void SetDescription(string ru, string en)
        {
            DescriptionRu = ru;
            DescriptionEn = en;
        }

        public Color Color { get; set; }
        public string SoundName { get; set; } = "";

        /// <summary>
        /// The copy is shallow, but every member is a value type or a string, so changing the clone
        /// leaves the original untouched.
        /// </summary>
        public ChaosEventDefinition Clone()
        {
            return (ChaosEventDefinition)this.MemberwiseClone();
        }
    }
}
