public static class Utils
{
    //Splits a time in seconds into hours, minutes and seconds
    public static void CalculateTime(float seconds, out int h, out int m, out int s)
    {
        int total = (int)seconds;
        h = total / 3600;
        m = total % 3600 / 60;
        s = total % 60;
    }
}
