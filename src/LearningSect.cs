/*
 * Names three sections as fixed integers 0, 1 and 2.
 */
namespace CoSApp;
internal enum LearningSect
{ FirstRect = 0, MidPart = 1, SecondRect =2 };
