namespace HDViewSL
{
    // The projection an image set was taken with.
    public enum HDViewProjection
    {
        Perspective,
        Cylindrical,
        Spherical,
        CylindricalTransverse,
        SphericalTransverse
    }
}
