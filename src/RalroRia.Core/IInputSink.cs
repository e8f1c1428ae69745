namespace RalroRia.Core;

/// <summary>Where a paired phone's input goes.</summary>
public interface IInputSink
{
    void Move(int dx, int dy);
    void Button(string button, bool down);
    void Scroll(int clicks);
    void Text(string text);
    void Key(string key);
    /// <summary>Lets go of every held button; throws when the system refuses.</summary>
    void ReleaseAll();
}
