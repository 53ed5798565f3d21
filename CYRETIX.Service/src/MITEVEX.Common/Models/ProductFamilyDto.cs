using MITEVEX.Common.Extensions;
using System.ComponentModel.DataAnnotations;

namespace MITEVEX.Common.Models {

    /// <summary>
    /// Represents an Obsafen product family.
    /// </summary>
    public class ProductFamilyDto : IValidatableObject {

        // DATA MEMBERS
        /// <summary>
        /// Property Getter/Setter - The unique ID of the product family.
        /// </summary>
        /// <remarks>
        /// Product family IDs must be identical upon multiple invocations and products operated on across a network of
        /// infrastructure must have the same product family ID.
        /// </remarks>
        public int ProductFamilyId { get; set; }
        /// <summary>
        /// Property Getter/Setter - The user-friendly name of the product family.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Property Getter/Setter - The user-friendly description of the product family.
        /// </summary>
        public string Description { get; set; }


        // CONSTRUCTION
        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <remarks>
        /// Sets <see cref="ProductFamilyId"/> to zero.
        /// </remarks>
        public ProductFamilyDto() {
            // Zero fails the ID check in Validate, so a fresh family is invalid until given an ID.
            ProductFamilyId = 0;
            // Empty strings keep Name and Description non-null for the extension-method checks.
            Name = string.Empty;
            Description = string.Empty;
        }


        // VALIDATION
        /// <summary>
        /// Validates the current instance.
        /// </summary>
        /// <param name="val">
        /// The validation context.
        /// </param>
        /// <returns>
        /// A collection of validation errors.
        /// </returns>
        public IEnumerable<ValidationResult> Validate(ValidationContext val) {
            // Make sure that the product family has a valid ID
            if(ProductFamilyId <= 0) {
                // ProductDto.Validate repeats only this message text, so naming the property keeps
                // family errors identifiable there.
                yield return new ValidationResult($"The ProductFamilyId is invalid: {ProductFamilyId}");
            }
            // Make sure that the name is safe and meaningful
            if(this.GetNameValidationErrors(out string[] nameValidationErrors)) {
                // This is an iterator, so checks run only as results are enumerated. A caller that
                // stops early skips the later checks.
                for(int e = 0; e < nameValidationErrors.Length; ++e) {
                    yield return new ValidationResult(nameValidationErrors[e]);
                }
            }
            // Make sure that the description is safe and meaningful
            if(this.GetDescriptionValidationErrors(out string[] descrValidationErrors)) {
                for(int e = 0; e < descrValidationErrors.Length; ++e) {
                    yield return new ValidationResult(descrValidationErrors[e]);
                }
            }
            yield break;
        }
    }
}
