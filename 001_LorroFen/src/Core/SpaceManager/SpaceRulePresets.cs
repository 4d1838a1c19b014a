namespace LorroFen.Core.SpaceManager
{
    using System.Collections.Generic;

    // Ready-made rule sets for common project layouts, offered as a starting
    // point rather than silently applied. Every preset is a normal rule set.
    public static class SpaceRulePresets
    {
        public const string ResidentialAdskName = "Жилой дом (ADSK)";
        public const string OfficeName = "Офисное здание";

        // The office rules write their rule name to this parameter.
        public const string OfficeCategoryParameter = "Комментарии";

        // Apartment rooms are recognised by a filled ADSK apartment number,
        // common areas by an empty one.
        public static SpaceRuleSet ResidentialAdsk()
        {
            return new SpaceRuleSet
            {
                Name = ResidentialAdskName,
                Fallback = FallbackMode.Skip,
                Rules = new List<SpaceRule>
                {
                    new SpaceRule
                    {
                        // Listed before "МОП"; the two conditions are opposite, so every room
                        // matches exactly one of them.
                        Name = "Квартиры",
                        Condition = new RuleCondition
                        {
                            ParameterName = "ADSK_Номер квартиры",
                            Operator = ConditionOperator.IsFilled,
                        },

                        // The apartment number joined with the room number inside the
                        // apartment, or with the room's own number when that is empty.
                        NumberTemplate = "{ADSK_Номер квартиры}.{ADSK_Номер помещения квартиры|Номер}",
                        NameTemplate = "{Имя}",
                        Parameters = new List<ParameterMapping>
                        {
                            new ParameterMapping
                            {
                                // The apartment number is also copied to the Space under the same
                                // parameter name.
                                TargetParameter = "ADSK_Номер квартиры",
                                Template = "{ADSK_Номер квартиры}",
                            },
                        },
                    },
                    new SpaceRule
                    {
                        Name = "МОП",
                        Condition = new RuleCondition
                        {
                            ParameterName = "ADSK_Номер квартиры",
                            Operator = ConditionOperator.IsEmpty,
                        },
                        NumberTemplate = "{Номер}",
                        NameTemplate = "{Имя}",
                    },
                },
            };
        }

        // Common office room types, matched on a word in the room name. Rooms
        // that match nothing take the default rule.
        public static SpaceRuleSet Office()
        {
            // Rules are tried in this order, so "сан" is checked before "офис". A name holding
            // several words takes the first matching category.
            return new SpaceRuleSet
            {
                Name = OfficeName,
                Fallback = FallbackMode.UseDefault,
                Rules = new List<SpaceRule>
                {
                    ByName("Санузел", "сан"),
                    ByName("Санузел", "с/у"),
                    ByName("Венткамера", "вент"),
                    ByName("Электрощитовая", "щит"),
                    ByName("Техническое", "тех"),
                    ByName("Лестница", "лестн"),
                    ByName("Лифтовой холл", "лифт"),
                    ByName("Коридор", "коридор"),
                    ByName("Переговорная", "перегов"),
                    ByName("Офис", "офис"),
                    ByName("Офис", "кабинет"),
                },
            };
        }

        static SpaceRule ByName(string categoryName, string word)
        {
            return new SpaceRule
            {
                Name = categoryName,
                Condition = new RuleCondition
                {
                    ParameterName = "Имя",
                    Operator = ConditionOperator.Contains,
                    Value = word,
                },
                NumberTemplate = "{Номер}",
                NameTemplate = "{Имя}",

                // The rule name goes to a parameter of its own, so spaces can be
                // listed by category.
                Parameters = new List<ParameterMapping>
                {
                    new ParameterMapping
                    {
                        // Through {Правило} this writes the category name, such as "Санузел", not
                        // a value from the room.
                        TargetParameter = OfficeCategoryParameter,
                        Template = "{" + ValueTemplate.RuleNameToken + "}",
                    },
                },
            };
        }

        public static IReadOnlyList<SpaceRuleSet> All()
        {
            // Each call builds new instances, so callers may edit the result freely.
            return new[] { ResidentialAdsk(), Office() };
        }
    }
}
