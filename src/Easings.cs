public static class Easings
{
    public enum Functions
    {
        Linear,
        QuadraticEaseOut
    }

    public static float Interpolate(float _p, Functions _function)
    {
        switch (_function)
        {
            case Functions.QuadraticEaseOut:
                return -(_p * (_p - 2f));
            default:
                return _p;
        }
    }
}
