namespace HDViewSL
{
    // How the image repeats: not at all, or side by side for a panorama that spans 360 degrees.
    public enum DisplayMode
    {
        Normal,
        Horizontal360,
        Vertical360
    }
}
