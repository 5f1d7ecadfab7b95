/*
 * Holds one annotation as a label, a shape kind and its points, and converts it to and from the
 * LabelMe shape model. FromLabelMeShape maps the lowercase shape strings to the enum and copies
 * each [x, y] list into a Point. It returns null for unknown kinds or too few points.
 * ToLabelMeShape writes the enum name back in lowercase.
 */
using System.Windows;

namespace LabelMeDesktop;

public sealed class AnnotationShape
{
    public AnnotationShape(string label, AnnotationShapeType shapeType, IEnumerable<Point> points)
    {
        Label = label;
        ShapeType = shapeType;
        // The points are copied into an array, so later changes to the caller's collection don't
        // reach the shape.
        Points = points.ToArray();
    }

    public string Label { get; }

    public AnnotationShapeType ShapeType { get; }

    public IReadOnlyList<Point> Points { get; }

    public Rect Bounds
    {
        get
        {
            if (ShapeType == AnnotationShapeType.Circle)
            {
                // A circle keeps its centre, then a point on its edge.
                var radius = (Points[1] - Points[0]).Length;
                // Example: centre (10, 10) and edge (13, 14) give radius 5 and the box (5, 5, 10,
                // 10).
                return new Rect(Points[0].X - radius, Points[0].Y - radius, radius * 2, radius * 2);
            }

            return new Rect(
                new Point(Points.Min(point => point.X), Points.Min(point => point.Y)),
                new Point(Points.Max(point => point.X), Points.Max(point => point.Y)));
        }
    }

    public static AnnotationShape? FromLabelMeShape(LabelMeShape shape)
    {
        (AnnotationShapeType ShapeType, int MinimumPoints)? type = shape.ShapeType switch
        {
            "rectangle" => (AnnotationShapeType.Rectangle, 2),
            "circle" => (AnnotationShapeType.Circle, 2),
            "polygon" => (AnnotationShapeType.Polygon, 3),
            "point" => (AnnotationShapeType.Point, 1),
            _ => null,
        };

        // A rectangle or circle needs two points, a polygon three and a point one; any extra
        // points are kept.
        if (type == null || shape.Points.Count < type.Value.MinimumPoints)
        {
            return null;
        }

        return new AnnotationShape(
            shape.Label,
            type.Value.ShapeType,
            shape.Points.Select(point => new Point(point[0], point[1])));
    }

    public LabelMeShape ToLabelMeShape() => new()
    {
        Label = Label,
        ShapeType = ShapeType.ToString().ToLowerInvariant(),
        Points = Points.Select(point => new List<double> { point.X, point.Y }).ToList(),
    };
}
