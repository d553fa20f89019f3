namespace BelsaNix;

// A piece that names itself: its nameplate shows this text instead of a name the player gave.
public interface IEPNameplateText
{
    string GetNameplateText();
}
