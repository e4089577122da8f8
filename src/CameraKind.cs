/*
 * Names the kinds of camera source a video input can be.
 */
namespace WeldeRix;

enum CameraKind { BuiltIn, Usb, Other, Virtual, Screen, Synthetic, Media }
