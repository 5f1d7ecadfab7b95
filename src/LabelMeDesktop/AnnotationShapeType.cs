/*
 * Defines the four annotation shape kinds, each fixed to an explicit integer value.
 */
namespace LabelMeDesktop;

public enum AnnotationShapeType
{
    Rectangle = 0,
    Circle = 1,
    Polygon = 2,
    Point = 3,
}
