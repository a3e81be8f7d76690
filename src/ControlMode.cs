//How the bike is driven: simple (throttle from the trainer) or touch (on-screen pedals)
public enum ControlMode
{
    simple,
    touch
}
