/// <summary>
/// Eases progress with the curve -(p(p-2)), so 0.5 gives 0.75.
/// </summary>
public static class Easings
{
    public enum Functions
    {
        QuadraticEaseOut
    }

    public static float Interpolate(float _p, Functions _function)
    {
        return -(_p * (_p - 2f));
    }
}
