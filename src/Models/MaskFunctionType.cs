/*
 * The kinds of masking function a provider may support, with Default as zero.
 */
namespace DalmeBex.Models;

public enum MaskFunctionType { Default, Email, Partial, Random, FixedText }
