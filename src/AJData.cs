/*
 * Declares the plain data shapes read from the book's JSON files: flow objects with their
 * properties and outgoing links, book meta, global variables with defaults, localization data and
 * per-chapter asset lists. The flow player keys objects by Properties.Id and follows Outputs in
 * order, or Target for a Jump. An object with no Outputs ends the chapter when played.
 */
using System.Collections.Generic;
using UnityEngine;

public enum AJType
{
    Hub,
    Dialogue,
    DialogueFragment,
    Instruction,
    Condition,
    Jump,
    Location,
    Entity
}

// Объект потока (Flow.json, Base.json). Связи: Outputs - id целей по порядку веток; у Condition [0] = истина, [1] = ложь; у Jump - Target
public class AJObj
{
    public AJType       EType;
    public AJObjProperties Properties;
}

public class AJObjProperties
{
    public string       Id;
    public string       TechnicalName;
    public string       Parent;
    public string       Speaker;
    /// <summary>
    /// Starts as empty rather than null, as do Attachments and Outputs, so an object built without
    /// these values gives an empty string or list.
    /// </summary>
    public string       StageDirections = string.Empty;
    public string       Text;
    /// <summary>
    /// Semicolon-separated statements: assignments are applied when the flow moves onto this
    /// object, and a choice variant's conditions and price are read from here.
    /// </summary>
    public string       Expression;
    public string       Target;
    /// <summary>
    /// On a choice's root fragment, true makes DialogChoice build a timed choice.
    /// </summary>
    public bool         Timer;
    public Color32      Color;
    public List<string> Attachments = new List<string>();
    public List<string> Outputs     = new List<string>();
}

// Bin/Meta.json
public class AJLinkerMeta
{
    public string                    UniqueID;
    public BookVersionInfo           Version;
    public List<string>              ChaptersEntryPoints;
    public List<AJMetaCharacterData> Characters;
    public List<AJMetaLocationData>  Locations;
    public int                       IntroLocation;
    public bool                      StandartizedUI;
    public List<string>              CurrenciesInOrderOfUI;
    public string                    KarmaCurrency = "-";
    public int                       KarmaGoodBorder, KarmaBadBorder, KarmaTopLimit;
    public int                       CustomClothesCount, CustomHairCount;
    public string                    SpritePrefix = string.Empty;
    public int                       UndefinedClothesFuncVariant;
    public bool                      ExceptionsWeaponLayer;
    public List<string>              ClothesSpriteNames = new List<string>();
    public int                       UITextBlockFontSize, UIChoiceBlockFontSize;
    public List<int>                 UITextPlateLimits;
    public float                     UITextPlateOffset;
    public bool                      UIPaintFirstLetterInRedException;
}

public class AJMetaCharacterData
{
    public string AID;
    public string BaseNameInAtlas;
    public string DisplayName;
    public string AtlasFileName;
    public string ClothesVariableName;
}

public class AJMetaLocationData
{
    public int    ID;
    public string AID;
    public string SpriteName;
    public string SoundIdleName;
}

// Bin/Base.json: глобальные переменные (пространство имён -> имя -> значение по умолчанию) и глобальные объекты (Location, Entity)
public class AJLinkerOutputBase
{
    /// <summary>
    /// Outer key is the namespace and inner key the variable name; namespace "Currency" with
    /// variable "Gold" becomes the flow player's key "Currency.Gold".
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> GlobalVariables;
    public List<AJObj>                                 Objects;
}

// Chapter<N>/Flow.json: объекты главы
public class AJLinkerOutputChapterFlow
{
    public List<AJObj> Objects;
}

public class AJLocalizInJSONFile
{
    public Dictionary<string, string> Data;
}

// Bin/AssetsByChapters.json
public class AJGridAssetJSON
{
    public List<AJGridAssetChapterJSON> Chapters;

    /// <summary>
    /// A new instance starts with an empty chapter list instead of null.
    /// </summary>
    public AJGridAssetJSON()
    {
        Chapters = new List<AJGridAssetChapterJSON>();
    }
}

public class AJGridAssetChapterJSON
{
    public List<string> CharactersIDs = new List<string>();
    public List<string> LocationsIDs  = new List<string>();
}
