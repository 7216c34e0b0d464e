/*
 * Lists e-shop kinds; etNone, being 0, is the default value.
 */
namespace TaldeRia
{
    enum TypEshop
    {
        etNone = 0,
        etPelneNor = 1,
        etRenrenorCloud = 2
    }
}
