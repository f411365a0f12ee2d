namespace PatchManager.Core
{
    #region Using

    using System;

    #endregion

    /// <summary>
    /// Используется для событий, несущих 1 параметр
    /// </summary>
    public class ParameterEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Создает новый объект <see cref="ParameterEventArgs{T}"/>
        /// </summary>
        /// <param name="parameter">Передаваемый параметр</param>
        public ParameterEventArgs(T parameter)
        {
            // The parameter is stored as it is given; null is accepted for reference types.
            Parameter = parameter;
        }

        /// <summary>
        /// Возвращает передаваемый параметр
        /// </summary>
        public T Parameter { get; private set; }
    }
}
