/*
 * Names three modes, with ERROR set to -1.
 */
namespace GarveZo
{
    public enum ObjMode
    {
        ERROR = -1,
        AUTOCAD = 0,
        GALNOTRO = 1
    }
}
