// The plate geometry (IMicroplateReference) gives imaging sectors and calibration points as System.Drawing points,
// named DrawingPoint/DrawingPointF so they don't clash with the instrument's own position types.
global using DrawingPoint = System.Drawing.Point;
global using DrawingPointF = System.Drawing.PointF;
