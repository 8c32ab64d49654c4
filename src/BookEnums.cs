// Цвета эмоций (BookController): 0 красный, 1 зелёный, 2 фиолетовый, 3 жёлтый; имя значения - часть имени спрайта "<prefix><Char>_Emotions_<Name>"
public enum EChEmotion
{
    Angry     = 0,
    Happy     = 1,
    Sad       = 2,
    Surprised = 3,
    Standart  = 4
}

// имена в нижнем регистре - имена клипов в бандле baseresources; значение хранится в сохранениях
public enum EMusicType
{
    Silence = 0,
    Adventure,
    Battle,
    Drama,
    Fear,
    Romantic
}

public enum ESnapshotType
{
    LastDialogPhrase,
    LastChapterStart,
    LastCheckpoint
}

public enum BCOpeningModeE
{
    Simple,
    NewChapter,
    FirstLaunchOrAnotherBook
}
