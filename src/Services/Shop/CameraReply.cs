/*
 * Pairs a success flag with a message as a small value-type result.
 */
namespace IxveRo.Services.Shop;

public readonly record struct CameraReply(bool Ok, string Message);
