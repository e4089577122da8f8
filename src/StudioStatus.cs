/*
 * Two state sets: the publisher's connection and the studio's overall status.
 */
namespace WeldeRix;

enum PublisherState { Idle, Connecting, Live, Reconnecting, Stopping }

enum StudioStatus { Starting, Ready, Connecting, Live, Reconnecting, Stopping }
