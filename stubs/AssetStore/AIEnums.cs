// Stands in for the racing asset package's AI setting enums (global, as the game's route and bike
// scripts use them without importing the package namespace). Members as the scripts name them;
// eAIProLevel and eAIBehavior have three values because the scripts cast Random.Range(0, 3) to them.
public enum eAIRoadPosition
{
    UnKnown,
    Left,
    Right
}

public enum eAIRivalPosition
{
    NoRival,
    Left,
    Right
}

public enum eAIStress
{
    Normal,
    Awared,
    Stressed
}

public enum eAIProLevel
{
    Beginner,
    Medium,
    Pro
}

public enum eAIBehavior
{
    AllRounder,
    Confident,
    UnConfident
}
