/*
 * Enumerations for input kinds, input states, and how a picture fits its layout area.
 */
namespace ZenvaTec.Engine.Inputs;

public enum InputKind { Automation, Video, Camera, Stream, Image, Color, Microphone, YouTube, VirtualSet, WindowCapture, Ndi, Aux }
public enum InputState { Stopped, Starting, Live, Ended, Error }
public enum LayoutFit { Fit, Stretch, Fill }
