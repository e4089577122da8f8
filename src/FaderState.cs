/*
 * Three fader states: Closed, Moving and Open.
 */
namespace WeldeRix;

enum FaderState { Closed, Moving, Open }
